// Stand-in for the USB driver-switch library: a plain library that lists the devices a caller
// (test or host program) registers with their current driver, and switches their drivers.
namespace SpinSwitchLibrary
{
    /// <summary>
    /// The bus a device is attached to.
    /// </summary>
    public enum InterfaceType
    {
        USB,
        GEV
    }
}
