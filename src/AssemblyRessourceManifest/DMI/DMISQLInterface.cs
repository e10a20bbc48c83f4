/*
 * The SQL operations the manifest code needs: row queries, integer scalars and statements.
 */
using System.Data;

namespace DMI
{
    public interface DMISQLInterface
    {
        DataTable Select(string sql);
        int SelectInt(string sql);
        void Exec(string sql);
    }
}
