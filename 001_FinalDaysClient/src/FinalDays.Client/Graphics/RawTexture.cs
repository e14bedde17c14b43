namespace FinalDays.Client.Graphics
{
    /// <summary>
    /// Holds decoded pixel data with its size. The constructor stores the given array as is: it is
    /// not copied, and its length is not checked against Width and Height.
    /// </summary>
    public class RawTexture
    {
        /// <summary>
        /// Gets the width.
        /// </summary>
        public int Width { get; private set; }
        /// <summary>
        /// Gets the height.
        /// </summary>
        public int Height { get; private set; }
        /// <summary>
        /// Gets the data.
        /// </summary>
        public byte[] Data { get; private set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="RawTexture"/> class.
        /// </summary>
        /// <param name="width">Width of the texture.</param>
        /// <param name="height">Height of the texture.</param>
        /// <param name="data">Texture pixel data.</param>
        public RawTexture(int width, int height, byte[] data)
        {
            Width = width;
            Height = height;
            Data = data;
        }
    }
}
