    
/*
 * Extends the gateway query result object instance with a readable and writable unsigned 64-bit
 * object id.
 */
namespace FenriTix.Background
{
    /// <summary>
    /// Class for QueryResultObjectInstance with ObjectId
    /// </summary>
    public class QueryResultObjectInstanceWithId: WSManagerMIP.ViGateway.QueryResultObjectInstance
    {
        /// <summary>
        /// Defaults to zero until ObjectId is assigned.
        /// </summary>
        ulong objectId;
        public ulong ObjectId
        {
            get { return this.objectId; }
            set { this.objectId = value; }
        }
    }
}
