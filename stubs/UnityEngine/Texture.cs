// Stand-in for the Unity engine: textures decoded from PNG or JPEG bytes through StbImageSharp. No GPU.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode = FilterMode.Bilinear;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Takes the size of the decoded image; false, as in Unity, when the bytes do not decode.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data);
                width = image.Width;
                height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Compress(bool highQuality)
        {
        }
    }
}
