/*
 * Holds inventory helpers whose constructor keeps nothing. The static StockCount_AddDocDetail
 * overloads write stock count rows only after confirming that the document is open; the
 * single-material overload wraps its values into one-element arrays and calls the array overload.
 */
using System;
using MySql.Data.MySqlClient;
using POSMySQL.POSControl;

namespace POSInventoryPOROModule
{
    public class POSInventoryPOROModule
    {
        public POSInventoryPOROModule(CDBUtil dbUtil, MySqlConnection conn, int staffId, int invId, int langId)
        {
        }

        public DateTime Inventory_GetCurrentOperationDate(CDBUtil dbUtil, MySqlConnection conn, int invId)
        {
            // An unknown invId returns no row, so Rows[0] throws.
            return Convert.ToDateTime(dbUtil.List(conn, "SELECT OperationDate FROM inventory WHERE InventoryID=@inv", "@inv", invId).Rows[0][0]);
        }

        public static bool StockCount_AddDocDetail(CDBUtil dbUtil, MySqlConnection conn, int documentId, int invId,
            int materialId, decimal currentAmount, decimal countAmount, int unitLargeId, bool isUpdate, ref string result)
        {
            return StockCount_AddDocDetail(dbUtil, conn, documentId, invId, new int[] { materialId }, new decimal[] { currentAmount },
                new decimal[] { countAmount }, new int[] { unitLargeId }, isUpdate, ref result);
        }

        // Writes the rows of an open stock count document: updates the materials' rows when isUpdate, inserts them otherwise.
        public static bool StockCount_AddDocDetail(CDBUtil dbUtil, MySqlConnection conn, int documentId, int invId,
            int[] materialIds, decimal[] currentAmounts, decimal[] countAmounts, int[] unitLargeIds, bool isUpdate, ref string result)
        {
            try
            {
                // The open check runs once for the whole batch; a closed document, or one from
                // another inventory, writes no rows and explains why in result.
                if (dbUtil.List(conn, "SELECT DocumentID FROM document WHERE DocumentID=@doc AND InventoryID=@inv AND DocumentStatus=1",
                    "@doc", documentId, "@inv", invId).Rows.Count == 0)
                {
                    result = "Document " + documentId + " is not an open document of inventory " + invId;
                    return false;
                }
                string sql = isUpdate
                    ? "UPDATE docdetail SET ProductCurrAmount=@curr, ProductAmount=@amount, UnitID=@unit WHERE DocumentID=@doc AND MaterialID=@mat"
                    : "INSERT INTO docdetail (DocumentID, MaterialID, ProductCurrAmount, ProductAmount, UnitID) VALUES (@doc, @mat, @curr, @amount, @unit)";
                // The loop runs over materialIds.Length, so every other array must be at least
                // that long. An update that matches no row changes nothing and still counts as
                // success, and a MySqlException in the middle of the loop leaves the earlier rows
                // written.
                for (int i = 0; i < materialIds.Length; i++)
                    dbUtil.sqlExecute(conn, sql, "@doc", documentId, "@mat", materialIds[i], "@curr", currentAmounts[i],
                        "@amount", countAmounts[i], "@unit", unitLargeIds[i]);
                return true;
            }
            catch (MySqlException ex)
            {
                // result carries the driver's message back to the caller through the ref
                // parameter.
                result = ex.Message;
                return false;
            }
        }
    }
}
