/*
 * Pastes a warped image onto a canvas of ushort channels, blending across a vertical seam where
 * the canvas already holds content. Blend finds the bounding box of canvas pixels whose channel 3
 * is nonzero in the target region. Over that box it builds Laplacian pyramids of the canvas and of
 * the resampled image with Reduce and Expand, mixes each level under a progressively blurred
 * hard-edged mask, and collapses the result back into the canvas. It then fills every still-empty
 * pixel the image covers.
 */
using System;
using System.Drawing;

namespace SharpStitch
{
    public sealed class HorizontalPyramidBlender : IBlender
    {
        private const int BANDS = 6;
        private const double A = 0.3;

        /// <summary>
        /// Number of pyramid levels requested; Blend uses fewer when the overlap is small.
        /// </summary>
        private int bands = BANDS;

        public int Bands
        {
            get
            {
                return this.bands;
            }
            set
            {
                // Values are held to 1 through 8, so setting 0 gives 1 and setting 20 gives 8.
                this.bands = Math.Min(Math.Max(value, 1), 8);
            }
        }

        /// <summary>
        /// Canvas pixel (x, y) maps into the image by passing (x - offsetX, y - offsetY) through
        /// transform and then, when simpleTransform is given, through its inverse; only points
        /// inside the image are sampled. Loop bounds are inclusive, so xEnd and yEnd are themselves
        /// processed.
        /// </summary>
        public void Blend(IImage canvas, int offsetX, int offsetY, int xStart, int yStart, int xEnd, int yEnd, IImage image, Projection simpleTransform, Transform transform, Interpolator interpolator)
        {
            int widthOut = image.Width;
            int heightOut = image.Height;

            int left = Int32.MaxValue;
            int right = Int32.MinValue;
            int top = Int32.MaxValue;
            int bottom = Int32.MinValue;
            bool hasOverlappingPixels = false;

            int xOld = 0;
            int yOld = 0;
            PointF point = PointF.Empty;

            // Channel 3 marks pixels already filled; the box around those inside the region
            // becomes the overlap to blend.
            for (int y = yStart; y <= yEnd; y++)
            {
                for (int x = xStart; x <= xEnd; x++)
                {
                    if (canvas[3, x, y] != 0)
                    {
                        if (x < left)
                            left = x;
                        if (x > right)
                            right = x;
                        if (y < top)
                            top = y;
                        if (y > bottom)
                            bottom = y;
                        hasOverlappingPixels = true;
                    }
                }
            }

            if (hasOverlappingPixels)
            {
                // Seam column: box pixels left of it take one source, those at or right of it the
                // other.
                int center = (left + right) >> 1;

                int xCanvas = 0;
                int yCanvas = 0;

                int widthRoi = right - left + 1;
                int heightRoi = bottom - top + 1;

                // Caps levels so each halving still leaves at least one pixel: a 100 by 40 overlap
                // gives floor(log2 40) = 5 (40, 20, 10, 5, 2, 1). A one-pixel-high overlap gives
                // zero levels, and only the final direct blend runs.
                int maxBands = (int)Math.Floor(Math.Log(Math.Min(widthRoi, heightRoi), 2));
                int bandCount = Math.Min(this.bands, maxBands);

                // Kernel
                double[] kernel = new double[] { 0.1, 0.25, A, 0.25, 0.1 };

                int matchWidth = widthRoi;
                int matchHeight = heightRoi;

                int[,] alphaMask = new int[matchWidth, matchHeight];
                // When the overlap's centre lies left of the region's centre, the canvas keeps the
                // left side of the seam and the image takes the right; otherwise the sides swap.
                // For a region 0 to 99 with overlap 0 to 29, 29 < 99, the seam is column 14 and
                // the image fills from there rightwards.
                bool keepInCanvas = (left + right) < (xStart + xEnd);
                ushort leftAlpha = (ushort)(keepInCanvas ? 0 : ushort.MaxValue);
                ushort rightAlpha = (ushort)(keepInCanvas ? ushort.MaxValue : 0);

                // Setting alpha mask
                for (int y = 0; y < matchHeight; y++)
                {
                    for (int x = 0; x < matchWidth; x++)
                    {
                        alphaMask[x, y] = (left + x) < center ? leftAlpha : rightAlpha;
                    }
                }

                // Create RGB images based on the calculated ROI
                int[][,] matchCanvas = new int[3][,];
                int[][,] matchImage = new int[3][,];

                // Copy canvas to matchCanvas and matchImage
                for (int band = 0; band < 3; band++)
                {
                    matchCanvas[band] = new int[matchWidth, matchHeight];
                    matchImage[band] = new int[matchWidth, matchHeight];

                    yOld = 0;
                    yCanvas = top;
                    while (yOld < heightRoi)
                    {
                        xOld = 0;
                        xCanvas = left;
                        while (xOld < widthRoi)
                        {
                            point = transform.TransformPoint(xCanvas - offsetX, yCanvas - offsetY);
                            if (simpleTransform != null)
                                point = simpleTransform.TransformInverse(point.X, point.Y);

                            matchCanvas[band][xOld, yOld] = canvas[band, left + xOld, top + yOld];
                            // Outside the image the canvas stands in for it, so that the blend
                            // keeps the canvas there on both sides of the seam.
                            if (point.X >= 0 && point.Y >= 0 && point.X < widthOut && point.Y < heightOut)
                                matchImage[band][xOld, yOld] = interpolator.GetValue(image, band, point.X, point.Y);
                            else
                                matchImage[band][xOld, yOld] = matchCanvas[band][xOld, yOld];
                            xOld++;
                            xCanvas++;
                        }
                        yOld++;
                        yCanvas++;
                    }
                }

                // Create Gaussian and Laplacian pyramids
                int[,][,] gaussLaplCanvas = new int[bandCount, 3][,];
                int tmpVal = 0;
                int tmpVal2 = 0;
                double tmpValD = 0;

                // Each pass splits the working level into a half-size Gaussian level and a detail
                // layer (the level minus its re-expanded Gaussian), then blends the two detail
                // layers under the mask at this size.
                for (int band = 0; band < bandCount; band++)
                {
                    for (int color = 0; color < 3; color++)
                    {
                        // Create gaussian pyramid
                        int[,] gaussCanvas = Reduce(matchCanvas[color], kernel);
                        int[,] gaussImage = Reduce(matchImage[color], kernel);

                        // Create laplacian pyramids
                        int[,] laplCanvas = Expand(gaussCanvas, matchWidth, matchHeight, kernel);
                        int[,] laplImage = Expand(gaussImage, matchWidth, matchHeight, kernel);

                        // Detail layers are stored at the current level's size; Expand restored
                        // that exact size, so a 7-wide level reduced to 3 comes back 7 wide, not
                        // 6.
                        gaussLaplCanvas[band, color] = new int[matchWidth, matchHeight];
                        for (int y = 0; y < matchHeight; y++)
                        {
                            for (int x = 0; x < matchWidth; x++)
                            {
                                tmpVal = matchCanvas[color][x, y] - laplCanvas[x, y];
                                tmpVal2 = matchImage[color][x, y] - laplImage[x, y];
                                // Weight of the image: mask 0 gives the canvas detail,
                                // ushort.MaxValue the image detail, and values between come from
                                // the blurred seam at coarser levels.
                                tmpValD = (double)alphaMask[x, y] / ushort.MaxValue;

                                // Do the alpha combination
                                gaussLaplCanvas[band, color][x, y] = (int)Math.Round(tmpVal * (1 - tmpValD) + tmpVal2 * tmpValD);
                            }
                        }
                        // Only now is the working level replaced, because the detail layer above
                        // needed its unreduced values.
                        matchCanvas[color] = gaussCanvas;
                        matchImage[color] = gaussImage;
                    }

                    // Update alpha mask pyramid
                    alphaMask = Reduce(alphaMask, kernel);
                    // Reducing the mask with the same kernel softens the seam at every coarser
                    // level, so low frequencies blend over a wider band than fine detail; the
                    // halvings match Reduce's rounding down.
                    matchWidth >>= 1;
                    matchHeight >>= 1;
                }

                // Last band from the gaussian pyramid is combined without laplacian pyramid
                int[][,] collapsedBand = new int[3][,];
                // The working arrays now hold the coarsest Gaussian level at matchWidth by
                // matchHeight, and alphaMask has been reduced to the same size.
                for (int color = 0; color < 3; color++)
                {
                    collapsedBand[color] = new int[matchWidth, matchHeight];
                    for (int y = 0; y < matchHeight; y++)
                    {
                        for (int x = 0; x < matchWidth; x++)
                        {
                            tmpValD = (double)alphaMask[x, y] / ushort.MaxValue;
                            collapsedBand[color][x, y] = (int)Math.Round(matchCanvas[color][x, y] * (1 - tmpValD) + matchImage[color][x, y] * tmpValD);
                        }
                    }
                }

                // Construct the final image by collapsing the pyramid
                for (int band = bandCount - 1; band >= 0; band--)
                {
                    // Collapse runs coarse to fine: each level's stored size is the target for
                    // expanding the blended result, to which that level's blended detail is then
                    // added.
                    matchWidth = gaussLaplCanvas[band, 0].GetLength(0);
                    matchHeight = gaussLaplCanvas[band, 0].GetLength(1);

                    for (int color = 0; color < 3; color++)
                    {
                        int[,] expandedImage = Expand(collapsedBand[color], matchWidth, matchHeight, kernel);
                        for (int y = 0; y < matchHeight; y++)
                        {
                            for (int x = 0; x < matchWidth; x++)
                            {
                                expandedImage[x, y] = gaussLaplCanvas[band, color][x, y] + expandedImage[x, y];
                            }
                        }
                        collapsedBand[color] = expandedImage;
                    }
                }

                // The new image has been constructed at this point
                for (int color = 0; color < 3; color++)
                {
                    yOld = 0;
                    yCanvas = top;
                    while (yOld < heightRoi)
                    {
                        xOld = 0;
                        xCanvas = left;
                        while (xOld < widthRoi)
                        {
                            // Rounding and the added detail can leave values outside the ushort
                            // range, so they are clamped to 0 through ushort.MaxValue. Channel 3
                            // inside the box is not changed.
                            canvas[color, xCanvas, yCanvas] = (ushort)Math.Min(Math.Max(collapsedBand[color][xOld, yOld], 0), ushort.MaxValue);
                            xOld++;
                            xCanvas++;
                        }
                        yOld++;
                        yCanvas++;
                    }
                }
            }

            // Runs after the blend so that pixels filled here, whose channel 3 this loop sets, are
            // not counted in the overlap box. A box pixel whose channel 3 is still zero is
            // overwritten with the plain image value. With no overlap, this loop alone pastes the
            // image.
            for (int y = yStart; y <= yEnd; y++)
            {
                for (int x = xStart; x <= xEnd; x++)
                {
                    if (canvas[3, x, y] == 0)
                    {
                        point = transform.TransformPoint(x - offsetX, y - offsetY);
                        if (simpleTransform != null)
                            point = simpleTransform.TransformInverse(point.X, point.Y);

                        if (point.X >= 0 && point.Y >= 0 && point.X < widthOut && point.Y < heightOut)
                        {
                            canvas[0, x, y] = interpolator.GetValue(image, 0, point.X, point.Y);
                            canvas[1, x, y] = interpolator.GetValue(image, 1, point.X, point.Y);
                            canvas[2, x, y] = interpolator.GetValue(image, 2, point.X, point.Y);
                            canvas[3, x, y] = ushort.MaxValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Halves each dimension, rounding down, by filtering with the separable 5-tap kernel and
        /// keeping every second pixel: output (i, j) is centred on input (2i, 2j). The weights
        /// Blend passes, 0.1, 0.25, 0.3, 0.25, 0.1, add up to 1, so flat areas keep their value.
        /// </summary>
        private static int[,] Reduce(int[,] image, double[] kernel)
        {
            int widthNew = image.GetLength(0);
            int heightNew = image.GetLength(1);
            int width = widthNew >> 1;
            int height = heightNew >> 1;

            int[,] dest = new int[width, height];

            int xNew = 0;
            int x = 0;
            int yNew = 0;
            int y = 0;
            int row = 0;
            int col = 0;
            double sum = 0;

            y = 0;
            yNew = 0;
            while (y < height)
            {
                xNew = 0;
                x = 0;
                while (xNew < width)
                {
                    sum = 0;

                    row = -2;
                    while (row <= 2)
                    {
                        col = -2;
                        while (col <= 2)
                        {
                            // Taps past an edge are reflected by Clamp, so the window at column 0
                            // reads columns 2, 1, 0, 1, 2.
                            sum += kernel[col + 2] * kernel[row + 2] * image[Clamp(x + col, widthNew), Clamp(yNew + row, heightNew)];
                            col++;
                        }
                        row++;
                    }

                    dest[xNew, y] = (int)Math.Round(sum);
                    xNew++;
                    x += 2;
                }
                y++;
                yNew += 2;
            }

            return dest;
        }

        /// <summary>
        /// Upsamples to exactly nWidth by nHeight; each output pixel sums only the taps landing on
        /// even coordinates, which map to the input pixel at half that coordinate.
        /// </summary>
        private static int[,] Expand(int[,] image, int nWidth, int nHeight, double[] kernel)
        {
            int width = image.GetLength(0);
            int height = image.GetLength(1);

            int[,] dest = new int[nWidth, nHeight];

            int x = 0;
            int y = 0;
            int col = 0;
            int row = 0;
            double sum = 0;

            y = 0;
            while (y < nHeight)
            {
                x = 0;
                while (x < nWidth)
                {
                    sum = 0;
                    row = -2;
                    while (row <= 2)
                    {
                        col = -2;
                        while (col <= 2)
                        {
                            if (((x + col) % 2 == 0) && ((y + row) % 2 == 0))
                            {
                                sum += kernel[col + 2] * kernel[row + 2] * image[Clamp((x + col) >> 1, width), Clamp((y + row) >> 1, height)];
                            }
                            col++;
                        }
                        row++;
                    }
                    // Along one axis an even x uses weights 0.1 + 0.3 + 0.1 and an odd x uses 0.25
                    // + 0.25, each 0.5, so the 2D weight is 0.25 and multiplying by 4 restores
                    // full brightness.
                    dest[x, y] = (int)Math.Round(4 * sum);
                    x++;
                }
                y++;
            }

            return dest;
        }

        /// <summary>
        /// Reflects an index back into 0 to bound - 1: with bound 5, -1 gives 1, -2 gives 2, 5
        /// gives 4 and 6 gives 3.
        /// </summary>
        private static int Clamp(int val, int bound)
        {
            if (val < 0)
                val = -val;

            if (val >= bound)
                return (bound - 1) - (val % bound);
            else
                return val;
        }
    }
}
