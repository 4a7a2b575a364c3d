// Placeholder resources: the product's images and icons are not here; blank images stand in.
// GalmeTec.Properties.Resources as the code uses it (Form1, Form2, Form4, Form5): every image is a new transparent
// 16x16 Bitmap, the window icon a transparent 16x16 icon built in memory, CN the child-entry filter of the OU picker.
using System.Drawing;
using System.IO;

namespace GalmeTec.Properties
{
    internal class Resources
    {
        #region Helpers
        private static Bitmap BlankImage()
        {
            return new Bitmap(16, 16);
        }

        private static Icon BlankIcon()
        {
            MemoryStream oStream = new MemoryStream();
            BinaryWriter oWriter = new BinaryWriter(oStream);

            // ICONDIR: reserved, type 1 (icon), one image; ICONDIRENTRY: 16x16, 32 bpp, data size, data offset 22
            oWriter.Write((short)0);
            oWriter.Write((short)1);
            oWriter.Write((short)1);
            oWriter.Write((byte)16);
            oWriter.Write((byte)16);
            oWriter.Write((short)0);
            oWriter.Write((short)1);
            oWriter.Write((short)32);
            oWriter.Write(40 + 16 * 16 * 4 + 16 * 4);
            oWriter.Write(22);
            // BITMAPINFOHEADER (height counts the colour and the mask rows), then transparent pixels and a full mask
            oWriter.Write(40);
            oWriter.Write(16);
            oWriter.Write(32);
            oWriter.Write((short)1);
            oWriter.Write((short)32);
            oWriter.Write(new byte[24]);
            oWriter.Write(new byte[16 * 16 * 4]);
            for (int i = 0; i < 16 * 4; i++)
            {
                oWriter.Write((byte)0xFF);
            }
            oWriter.Flush();
            oStream.Position = 0;
            return new Icon(oStream);
        }
        #endregion

        #region Icon and strings
        internal static Icon IAMsync { get { return BlankIcon(); } }

        internal static string CN { get { return "OU="; } }
        #endregion

        #region Images (each "2" variant is the hover image)
        internal static Bitmap Activate { get { return BlankImage(); } }
        internal static Bitmap Activate2 { get { return BlankImage(); } }
        internal static Bitmap Add { get { return BlankImage(); } }
        internal static Bitmap Add2 { get { return BlankImage(); } }
        internal static Bitmap Browse { get { return BlankImage(); } }
        internal static Bitmap Browse2 { get { return BlankImage(); } }
        internal static Bitmap Diagnose { get { return BlankImage(); } }
        internal static Bitmap Diagnose2 { get { return BlankImage(); } }
        internal static Bitmap diagnose { get { return BlankImage(); } }
        internal static Bitmap diagnose2 { get { return BlankImage(); } }
        internal static Bitmap Download { get { return BlankImage(); } }
        internal static Bitmap Download2 { get { return BlankImage(); } }
        internal static Bitmap Edit { get { return BlankImage(); } }
        internal static Bitmap Edit2 { get { return BlankImage(); } }
        internal static Bitmap FilterIcon { get { return BlankImage(); } }
        internal static Bitmap NotVerified { get { return BlankImage(); } }
        internal static Bitmap Question { get { return BlankImage(); } }
        internal static Bitmap Question2 { get { return BlankImage(); } }
        internal static Bitmap question { get { return BlankImage(); } }
        internal static Bitmap question2 { get { return BlankImage(); } }
        internal static Bitmap Refresh { get { return BlankImage(); } }
        internal static Bitmap Refresh2 { get { return BlankImage(); } }
        internal static Bitmap refresh { get { return BlankImage(); } }
        internal static Bitmap refresh2 { get { return BlankImage(); } }
        internal static Bitmap Save { get { return BlankImage(); } }
        internal static Bitmap Save2 { get { return BlankImage(); } }
        internal static Bitmap SaveIcon { get { return BlankImage(); } }
        internal static Bitmap Start { get { return BlankImage(); } }
        internal static Bitmap Start2 { get { return BlankImage(); } }
        internal static Bitmap Stop { get { return BlankImage(); } }
        internal static Bitmap Stop2 { get { return BlankImage(); } }
        internal static Bitmap Submit { get { return BlankImage(); } }
        internal static Bitmap Submit2 { get { return BlankImage(); } }
        internal static Bitmap Trigger { get { return BlankImage(); } }
        internal static Bitmap Trigger2 { get { return BlankImage(); } }
        internal static Bitmap Verified { get { return BlankImage(); } }
        #endregion
    }
}
