/*
 * Keeps image file names for tree view nodes as string constants, and hands out bitmaps and an
 * icon from the project's embedded resources through static fields.
 */
using System;
using System.Drawing;

namespace GUILibrary
{
    /// <summary>
    /// These values are only file names; loading the images is left to the code that uses them.
    /// </summary>
    internal class TreeViewIcons
    {
        //Icons for routers
        public const String NetworkIcon = "N.png";
        public const String RouteIcon = "at_sign-t.gif";
        public const String RouterIcon = "router.png";
        public const String RouterDeviceIcon = "routerDevice.png";
        public const String Network = "network.png";
        public const String routerTable = "Table_32x.png";
        public const String Connection = "network port.png";
        //Icon list for Device tree view
        public const String unknownNodeType = "unknownNodeType.png";
        public const String ImageObject = "object.png";
        public const String ImageProperty = "property.png";

       
    }


    public class LanvoRixResources
    {
        /// <summary>
        /// These initializers run once, before the class is first used; since the fields are not
        /// readonly, reassigning one changes it for every caller.
        /// </summary>
        public static Bitmap iconUser = Properties.Resources.user;
        public static Bitmap iconHelp = Properties.Resources.help;
        public static Bitmap iconConnections = Properties.Resources.LibConnections;
        public static Bitmap iconSettings = Properties.Resources.settings;
        public static Bitmap iconPageBrowser = Properties.Resources.pageView;
        public static Icon BIT_BVC = Properties.Resources.BACnet_Version_Check;
    }
}
