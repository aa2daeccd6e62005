using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Stratus.WindowsClient.Utility
{
    public static class Graphics
    {
        /// <summary>
        /// The controller's barcode image (base64 PNG) as a base64 bitmap, the format the credential provider shows.
        /// </summary>
        public static string ConvertToBitmap(string barcode)
        {
            using var input = new MemoryStream(Convert.FromBase64String(barcode));
            using var image = Image.FromStream(input);
            using var output = new MemoryStream();
            image.Save(output, ImageFormat.Bmp);
            return Convert.ToBase64String(output.ToArray());
        }
    }
}
