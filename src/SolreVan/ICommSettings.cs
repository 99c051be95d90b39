/*
 * Marks the settings object that a comm port carries. The port and its callers reach the fields
 * through the concrete TCommSettings, so the interface itself declares no members.
 */
namespace SolreVan
{
    /************************************************************************/
    /* ICommSettings														*/
    /* Definition of interface for commport settings						*/
    /************************************************************************/
    public interface ICommSettings
    {
    }
}
