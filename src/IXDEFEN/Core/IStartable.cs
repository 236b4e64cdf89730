/*
 * Declares one Start method, which LocalDeviceProvider implements to fill its drive list.
 */
namespace IXDEFEN.Core
{
    public interface IStartable
    {
        void Start( );
    }
}
