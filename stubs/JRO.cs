// Stand-in for JRO (Microsoft Jet and Replication Objects, msjro.dll), a Windows COM library that no
// registry serves. CompactDatabase copies the file named under Data Source in the source connection
// string to the one named in the destination's. It neither reorganises the database nor checks its
// password.
using System.Data.Common;
using System.IO;

namespace JRO
{
    public interface JetEngine
    {
        void CompactDatabase(string SourceConnection, string Destconnection);
    }

    public class JetEngineClass : JetEngine
    {
        public void CompactDatabase(string SourceConnection, string Destconnection)
        {
            // Like the engine, this fails when the source is missing or the destination exists.
            File.Copy(DataSource(SourceConnection), DataSource(Destconnection), false);
        }

        private static string DataSource(string connection)
        {
            return (string)new DbConnectionStringBuilder { ConnectionString = connection }["Data Source"];
        }
    }
}
