/*
 * Matches keypoints between two images by normalized cross-correlation of square patches: for each
 * keypoint of the first image it picks the keypoint of the second whose patch correlates best.
 * Both images are loaded first and unloaded before either return. The mean and sum of squared
 * deviations of every patch are computed once, so each pair needs only its cross term.
 */
using System;
using System.Collections;

namespace SharpStitch
{
    public sealed class NCCCorrespondenceFinder : ICorrespondenceFinder
    {
        /// <summary>
        /// Patches are 2 * 8 + 1 = 17 pixels a side, 289 in all, reaching 8 pixels from each
        /// keypoint in every direction.
        /// </summary>
        private const int RADIUS = 8;

        public KeypointPair[] GetPairs(ImageNode node1, ImageNode node2)
        {
            node1.LoadImage();
            node2.LoadImage();

            IImage imageBase = node1.Image;
            IImage imageMatch = node2.Image;

            Keypoint[] pointsBase = node1.Keypoints;
            Keypoint[] pointsMatch = node2.Keypoints;

            ArrayList pairList = new ArrayList();
            // With no keypoints on either side there is nothing to compare, so an empty array is
            // returned.
            if (pointsBase.Length == 0 || pointsMatch.Length == 0)
            {
                node1.UnloadImage();
                node2.UnloadImage();
                return (KeypointPair[])pairList.ToArray(typeof(KeypointPair));
            }

            double avg = 0;
            double SSD = 0;
            // Reciprocal of the patch pixel count, 1 / 289, turning a patch sum into its mean.
            double total = 1 / Math.Pow(2 * RADIUS + 1, 2);
            double diff = 0;
            double diff2 = 0;

            double[] avg1 = new double[pointsBase.Length];
            double[] ssd1 = new double[pointsBase.Length];

            double[] avg2 = new double[pointsMatch.Length];
            double[] ssd2 = new double[pointsMatch.Length];

            double nccTemp = 0;
            double nccTempMax = 0;

            Keypoint bestKeypointMatch = null;

            // Calculating sum of squared differences initially
            for (int i = 0; i < pointsBase.Length; i++)
            {
                Keypoint kp = pointsBase[i];
                avg = 0;
                SSD = 0;

                //Finding avg
                for (int a = -RADIUS; a <= RADIUS; a++)
                {
                    for (int b = -RADIUS; b <= RADIUS; b++)
                    {
                        avg = avg + imageBase[kp.X + b, kp.Y + a];
                    }
                }
                avg = avg * total;

                //Calculating SSD
                for (int a = -RADIUS; a <= RADIUS; a++)
                {
                    for (int b = -RADIUS; b <= RADIUS; b++)
                    {
                        diff = imageBase[kp.X + b, kp.Y + a] - avg;
                        SSD = SSD + (diff * diff);
                    }
                }

                // Indexed like pointsBase, so avg1[i] and ssd1[i] belong to pointsBase[i]; avg2
                // and ssd2 follow pointsMatch the same way.
                avg1[i] = avg;
                ssd1[i] = SSD;
            }

            // Calculating sum of squared differences initially
            for (int i = 0; i < pointsMatch.Length; i++)
            {
                Keypoint kp = pointsMatch[i];
                avg = 0;
                SSD = 0;

                //Finding avg
                for (int a = -RADIUS; a <= RADIUS; a++)
                {
                    for (int b = -RADIUS; b <= RADIUS; b++)
                    {
                        avg = avg + imageMatch[kp.X + b, kp.Y + a];
                    }
                }
                avg = avg * total;

                //Calculating SSD
                for (int a = -RADIUS; a <= RADIUS; a++)
                {
                    for (int b = -RADIUS; b <= RADIUS; b++)
                    {
                        diff2 = imageMatch[kp.X + b, kp.Y + a] - avg;
                        SSD = SSD + (diff2 * diff2);
                    }
                }

                avg2[i] = avg;
                ssd2[i] = SSD;
            }

            for (int i = 0; i < pointsBase.Length; i++)
            {
                Keypoint kpBase = pointsBase[i];
                // Starting at Double.MinValue lets even a negative correlation be chosen.
                nccTempMax = Double.MinValue;
                bestKeypointMatch = null;

                for (int j = 0; j < pointsMatch.Length; j++)
                {
                    Keypoint kpMatch = pointsMatch[j];
                    SSD = 0;

                    //Generating Sum.X * Sum.Y
                    for (int a = -RADIUS; a <= RADIUS; a++)
                    {
                        for (int b = -RADIUS; b <= RADIUS; b++)
                        {
                            diff = imageBase[kpBase.X + b, kpBase.Y + a] - avg1[i];
                            diff2 = imageMatch[kpMatch.X + b, kpMatch.Y + a] - avg2[j];

                            SSD = SSD + diff * diff2;
                        }
                    }
                    // Correlation lies between -1 and 1, and identical patches give 1. A flat
                    // patch has zero deviation, giving 0 / 0 = NaN, which never passes the
                    // comparison below.
                    nccTemp = SSD / Math.Sqrt(ssd1[i] * ssd2[j]);

                    if (nccTemp > nccTempMax)
                    {
                        // A candidate at the same coordinates as the base keypoint is never
                        // chosen, even if it correlates best.
                        if (kpBase.X != kpMatch.X || kpBase.Y != kpMatch.Y)
                        {
                            nccTempMax = nccTemp;
                            bestKeypointMatch = kpMatch;
                        }
                    }
                }

                // Every base keypoint yields one pair, in pointsBase order; the match is null when
                // no candidate qualified.
                pairList.Add(new KeypointPair(kpBase, bestKeypointMatch));
            }

            node1.UnloadImage();
            node2.UnloadImage();
            return (KeypointPair[])pairList.ToArray(typeof(KeypointPair));
        }
    }
}
