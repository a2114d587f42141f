using System.Device.Location;
using Microsoft.Phone.Tasks;

namespace MapSnapGPS2
{
    /// <summary>
    /// Callback gets the new fix state and the one before it.
    /// </summary>
    public delegate void ScaledHandler(bool located, bool wasPreviouslyLocated);
}
