/*
 * Applies a 3x3 integer kernel to every interior pixel of an image or integer grid and divides
 * each weighted sum by a divisor; the three methods differ only in input and output type. Results
 * are the size of the input, and the one-pixel border is never written, so it keeps the output's
 * initial values.
 */
namespace SharpStitch
{
    public sealed class Convolution
    {
        /// <summary>
        /// Equals the sum of KernelGaussian's weights (1+2+1+2+4+2+1+2+1), so a flat region keeps
        /// its value: 100 times 16, divided by 16, is 100.
        /// </summary>
        public const int DIVISOR_GAUSSIAN = 16;

        public int[,] KernelGaussian
        {
            get
            {
                // A new array is built on each read, so a caller may change it without affecting
                // later reads.
                return new int[,] { { 1, 2, 1 },
                                  { 2, 4, 2 },
                                  { 1, 2, 1 } };
            }
        }

        // GENERAL CONVOLUTION
        public IImage ConvolveImage(IImage input, int[,] kernel, int divisor)
        {
            IImage result = new IImage(input.Width, input.Height, 1);
            for (int y = 1; y < input.Height - 1; y++)
            {
                for (int x = 1; x < input.Width - 1; x++)
                {
                    // The kernel is indexed as [column, row], so kernel[0,0] weights the
                    // upper-left neighbour and kernel[2,1] the right one. Integer division
                    // truncates toward zero before the cast to ushort.
                    result[x, y] = (ushort)((
                                    input[x - 1, y - 1] * kernel[0, 0] +
                                    input[x, y - 1] * kernel[1, 0] +
                                    input[x + 1, y - 1] * kernel[2, 0] +

                                    input[x - 1, y] * kernel[0, 1] +
                                    input[x, y] * kernel[1, 1] +
                                    input[x + 1, y] * kernel[2, 1] +

                                    input[x - 1, y + 1] * kernel[0, 2] +
                                    input[x, y + 1] * kernel[1, 2] +
                                    input[x + 1, y + 1] * kernel[2, 2])
                                    / divisor);
                }
            }

            return result;
        }

        public int[,] ConvolveArray(IImage input, int[,] kernel, int divisor)
        {
            int[,] result = new int[input.Width, input.Height];
            for (int y = 1; y < input.Height - 1; y++)
            {
                for (int x = 1; x < input.Width - 1; x++)
                {
                    // Unlike ConvolveImage, the sum stays an int, so negative responses from a
                    // signed kernel survive.
                    result[x, y] = (
                                    input[x - 1, y - 1] * kernel[0, 0] +
                                    input[x, y - 1] * kernel[1, 0] +
                                    input[x + 1, y - 1] * kernel[2, 0] +

                                    input[x - 1, y] * kernel[0, 1] +
                                    input[x, y] * kernel[1, 1] +
                                    input[x + 1, y] * kernel[2, 1] +

                                    input[x - 1, y + 1] * kernel[0, 2] +
                                    input[x, y + 1] * kernel[1, 2] +
                                    input[x + 1, y + 1] * kernel[2, 2])
                                    / divisor;
                }
            }
            return result;
        }

        public int[,] ConvolveArray(int[,] input, int[,] kernel, int divisor)
        {
            // Width comes from dimension 0 and height from dimension 1, matching the [x, y]
            // indexing of the loops.
            int width = input.GetLength(0);
            int height = input.GetLength(1);
            int[,] result = new int[width, height];
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    result[x, y] = (
                                    input[x - 1, y - 1] * kernel[0, 0] +
                                    input[x, y - 1] * kernel[1, 0] +
                                    input[x + 1, y - 1] * kernel[2, 0] +

                                    input[x - 1, y] * kernel[0, 1] +
                                    input[x, y] * kernel[1, 1] +
                                    input[x + 1, y] * kernel[2, 1] +

                                    input[x - 1, y + 1] * kernel[0, 2] +
                                    input[x, y + 1] * kernel[1, 2] +
                                    input[x + 1, y + 1] * kernel[2, 2])
                                    / divisor;
                }
            }
            return result;
        }
    } // class Convolution
}
