/*
 * Adds the owning object id, ColorARGB value and history points to a gateway object instance,
 * filled while parsing playback metadata.
 */
namespace FenriTix.Background
{
    public class QueryResultObject42InstanceWithId : WSManager42.ViGateway.QueryResultObjectInstance
    {
        public ulong ObjectId { get; set; }
        public uint Color { get; set; }
        public WSManager42.ViGateway.Point[] History { get; set; }
    }
}
