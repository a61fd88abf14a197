/*
 * Loads the program's icon and button images by name from the assembly's embedded resources,
 * through one ResourceManager that is created on first use and shared by every property.
 */
using System.Drawing;
using System.Resources;

namespace GardaTo.Properties
{
    /// <summary>
    /// The program's images, from Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("GardaTo.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        /// <summary>
        /// Each property casts GetObject's result, so a missing name gives null, and a resource of
        /// another type throws InvalidCastException.
        /// </summary>
        internal static Icon SelbeLio { get { return (Icon)ResourceManager.GetObject("SelbeLio"); } }

        internal static Bitmap X_Regular { get { return (Bitmap)ResourceManager.GetObject("X_Regular"); } }

        internal static Bitmap X_Hover { get { return (Bitmap)ResourceManager.GetObject("X_Hover"); } }

        internal static Bitmap X_Click { get { return (Bitmap)ResourceManager.GetObject("X_Click"); } }
    }
}
