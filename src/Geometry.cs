/*
 * Defines two 2D value types: a vertex with position, texture coordinates and a packed color, and
 * a float rectangle that can blend toward another or move by another's position.
 */
namespace At
{
    public struct ColorVertex
    {
        public float x;
        public float y;
        public float u;
        public float v;
        public uint color;

        public void Set(float x, float y, float u, float v, uint color)
        {
            this.x = x;
            this.y = y;
            this.u = u;
            this.v = v;
            this.color = color;
        }
    }

    public struct FRectangle
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;

        public FRectangle(float x, float y, float w, float h)
        {
            X = x;
            Y = y;
            Width = w;
            Height = h;
        }

        /// <summary>
        /// Blends each field linearly, where k=0 gives this rectangle and k=1 gives B. For example,
        /// X going from 0 to 10 at k=0.25 gives 2.5. k is not clamped, so values outside 0..1
        /// extrapolate.
        /// </summary>
        public FRectangle Lerp(FRectangle B, float k)
        {
            float a = 1f - k;
            return new FRectangle(a * X + k * B.X, a * Y + k * B.Y, a * Width + k * B.Width, a * Height + k * B.Height);
        }

        /// <summary>
        /// Only X and Y are offset. The size is kept from A and B's Width and Height are ignored,
        /// and the + operator works the same way.
        /// </summary>
        public static FRectangle operator -(FRectangle A, FRectangle B)
        {
            return new FRectangle(A.X - B.X, A.Y - B.Y, A.Width, A.Height);
        }

        public static FRectangle operator +(FRectangle A, FRectangle B)
        {
            return new FRectangle(A.X + B.X, A.Y + B.Y, A.Width, A.Height);
        }
    }
}
