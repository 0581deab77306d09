/*
 * An enum of seven connection states; Unknown, listed first, is its default value.
 */
namespace RENVABEXElectronics.DUELink.Programmer
{
    public enum ConnectionStatus
    {
        Unknown,
        DFUConnect,
        DUELinkConnect,
        MicroBlockConnect,
        PreMicroBlockConnect,
        Undefine,
        Reset
    }
}
