using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Stratus.WindowsClient.Utility;

static class Graphics
{
    /// <summary>
    /// Input and output are base64; any format GDI+ can read is accepted. Copying into a new
    /// Bitmap lets the source stream be closed, since Image.FromStream needs its stream to stay
    /// open.
    /// </summary>
    public static string ConvertToBitmap(string imageBase64)
    {
        byte[] imageBytes = Convert.FromBase64String(imageBase64);
        Bitmap bitmap;
        using (MemoryStream imageStream = new MemoryStream(imageBytes))
        {
            Image image = Image.FromStream(imageStream);
            bitmap = new Bitmap(image);
        }
        MemoryStream ms = new MemoryStream();
        bitmap.Save(ms, ImageFormat.Bmp);
        return Convert.ToBase64String(ms.ToArray());
    }
}
