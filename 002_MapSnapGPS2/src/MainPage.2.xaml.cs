/*
 * Declares MapMode, a set of flags stored in a short; Unlocked is zero, and each other member has
 * its own bit, so members can be combined.
 */
using System;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Device.Location;
using Microsoft.Phone.Shell;
using Microsoft.Devices.Sensors;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows.Resources;

namespace MapSnapGPS2
{
    [Flags]
    public enum MapMode : short
    {
        Unlocked = 0,
        Locked = 1,
        MapOrientation = 2,
        NorthOrientation = 4,
        DynamicOrientation = 8
    }
}
