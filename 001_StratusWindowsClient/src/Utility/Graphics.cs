using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Stratus.WindowsClient.Utility;

static class Graphics
{
    /// <summary>
    /// Input and output are base64. Despite the name, any format GDI+ can read is accepted. Copying
    /// into a new Bitmap lets the source stream be closed, since Image.FromStream needs its stream
    /// to stay open.
    /// </summary>
    public static string ConvertToBitmap(string jpeg)
    {
        byte[] jpegBytes = Convert.FromBase64String(jpeg);
        Bitmap bitmap;
        using (MemoryStream jpegMs = new MemoryStream(jpegBytes))
        {
            Image jpeg2 = Image.FromStream(jpegMs);
            bitmap = new Bitmap(jpeg2);
        }
        Image bmp = bitmap;
        MemoryStream ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Bmp);
        var arr = ms.ToArray();
        string bmpBase64 = Convert.ToBase64String(arr);
        return bmpBase64;
    }
}
