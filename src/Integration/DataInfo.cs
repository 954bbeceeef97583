namespace FenriTix.Integration
{
    /// <summary>
    /// One item of the latest metadata of a window; the back end keeps a list of them and reads
    /// none of their members.
    /// </summary>
    public class DataInfo
    {
    }
}
