using System;
using System.Drawing;

namespace nQuant
{
    public class WuQuantizer
    {
        // SKELETON: to be written (issue 3)
        public Image QuantizeImage(Bitmap image) { throw new NotImplementedException(); }
    }
}
