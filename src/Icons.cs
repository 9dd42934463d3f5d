using System.Drawing;

namespace RENNERIO.Dump
{
    /// <summary>
    /// The window's colours and pictures. The art is not part of this source: every picture is a
    /// blank placeholder, a new transparent bitmap of the size asked for.
    /// </summary>
    public static class Icons
    {
        public static readonly Color Paper = Color.FromArgb(0xF5, 0xF7, 0xF9);
        public static readonly Color Ink = Color.FromArgb(0x1E, 0x2A, 0x33);
        public static readonly Color Soft = Color.FromArgb(0x6A, 0x76, 0x80);
        public static readonly Color Blue = Color.FromArgb(0x1E, 0x5A, 0x78);
        public static readonly Color Line = Color.FromArgb(0xD4, 0xDA, 0xDF);
        public static readonly Color Tint = Color.FromArgb(0xE6, 0xF0, 0xF5);

        // A fresh bitmap each call: callers dispose what they are given.
        private static Bitmap Blank(int size) { return new Bitmap(size, size); }

        public static Bitmap Folder(int size) { return Blank(size); }
        public static Bitmap FolderPlus(int size) { return Blank(size); }
        public static Bitmap Sync(int size) { return Blank(size); }
        public static Bitmap Check(int size) { return Blank(size); }
        public static Bitmap Cross(int size) { return Blank(size); }
        public static Bitmap Logo(int size) { return Blank(size); }
        public static Bitmap Key(int size) { return Blank(size); }
        public static Bitmap Link(int size) { return Blank(size); }
        public static Bitmap Upload(int size) { return Blank(size); }
        public static Bitmap Pause(int size) { return Blank(size); }
        public static Bitmap Play(int size) { return Blank(size); }
        public static Bitmap Pencil(int size) { return Blank(size); }
        public static Bitmap Arrow(int size) { return Blank(size); }
        public static Bitmap Scanner(int size) { return Blank(size); }
        public static Bitmap Drone(int size) { return Blank(size); }
        public static Bitmap Collector(int size) { return Blank(size); }
        public static Bitmap Cloud(int size, Color color) { return Blank(size); }
    }
}
