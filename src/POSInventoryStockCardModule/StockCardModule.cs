/*
 * Builds stock card data: the document types that move stock, and for each material its net stock
 * in small units up to a date. A helper converts one of the resulting columns into large units.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using POSMySQL.POSControl;

namespace POSInventoryStockCardModule
{
    public static class StockCardModule
    {
        // The document types that move stock, with their sign (MovementInStock).
        public static DataTable StockCountColumn(CDBUtil dbUtil, MySqlConnection conn)
        {
            return dbUtil.List(conn, "SELECT DocumentTypeID, DocumentTypeName, MovementInStock FROM documenttype WHERE MovementInStock<>0 ORDER BY DocumentTypeID");
        }

        // One row a material; Summary is its stock in small units at the end of stockDate,
        // over the approved documents of the types in stockCountColumn.
        public static DataTable DailyStockCountViewDetail(CDBUtil dbUtil, MySqlConnection conn, DataTable stockCountColumn, int invId,
            DateTime stockDate, int langId, int materialGroupId, int materialDeptId, int showZeroStock, string materialStatus)
        {
            // Starting with "0" keeps the IN list non-empty when stockCountColumn has no rows,
            // since MySQL rejects IN (). Each id passes through Convert.ToInt32, so only digits
            // reach the SQL text.
            List<string> typeIds = new List<string> { "0" };
            foreach (DataRow row in stockCountColumn.Rows)
                typeIds.Add(Convert.ToInt32(row["DocumentTypeID"]).ToString());
            // Each document row adds UnitSmallAmount times its type's sign: 10 in under
            // MovementInStock 1 and 3 out under -1 give a Summary of 7. A material with no rows
            // gets 0 from IFNULL.
            return dbUtil.List(conn,
                "SELECT m.MaterialID, m.MaterialCode, m.MaterialName, m.UnitSmallID, m.UnitLargeID, u.UnitName AS StockCountUnitName, m.UnitSmallRatio," +
                " (SELECT IFNULL(SUM(d.UnitSmallAmount * t.MovementInStock), 0) FROM docdetail d" +
                "  JOIN document h ON h.DocumentID=d.DocumentID JOIN documenttype t ON t.DocumentTypeID=h.DocumentTypeID" +
                "  WHERE d.MaterialID=m.MaterialID AND h.InventoryID=@inv AND h.DocumentStatus=2 AND h.DocumentDate<=@date" +
                "  AND h.DocumentTypeID IN (" + string.Join(",", typeIds) + ")) AS Summary" +
                " FROM materials m JOIN units u ON u.UnitID=m.UnitLargeID ORDER BY m.MaterialCode",
                "@inv", invId, "@date", stockDate.Date);
        }

        public static decimal ConvertMaterialAmountInStockCountToStockCountUnit(DataTable dt, int row, string column)
        {
            // A Summary of 24 with a UnitSmallRatio of 12 gives 2 large units; a ratio of 0 throws
            // DivideByZeroException.
            return Convert.ToDecimal(dt.Rows[row][column]) / Convert.ToDecimal(dt.Rows[row]["UnitSmallRatio"]);
        }
    }
}
