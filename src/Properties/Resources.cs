using System.Drawing;

namespace IxneTo.Properties
{
    /// <summary>
    /// The images of the schedule grid. There is no art: each is a plain single-colour square,
    /// except blank, which is one pixel wide because the schedule reads width 1 as "not ticked".
    /// Each read gives a new bitmap, as a resource manager does.
    /// </summary>
    public static class Resources
    {
        public static Bitmap blank
        {
            get { return Plain(1, Color.White); }
        }

        public static Bitmap checkmark
        {
            get { return Plain(12, Color.Green); }
        }

        public static Bitmap checkmark_gray
        {
            get { return Plain(12, Color.DarkGray); }
        }

        public static Bitmap gray
        {
            get { return Plain(12, Color.Gray); }
        }

        private static Bitmap Plain(int width, Color color)
        {
            Bitmap bitmap = new Bitmap(width, 12);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(color);
            }
            return bitmap;
        }
    }
}
