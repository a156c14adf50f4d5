/*
 * Image control with an extra object array Tag for caller data.
 */
using static Microsoft.Maui.Controls.Device;
using static PridaRen.General;

namespace SolteDex
{
    internal class LandevikImage : Image
    {

        public object[] Tag;

        public LandevikImage() : base()
        {

        }
    }
}
