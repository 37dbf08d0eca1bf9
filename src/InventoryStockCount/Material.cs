/*
 * Reads the lines of one stock-count document from MySQL and turns each line into a Material with
 * its counted amount, its current amount and the difference between them. MaterialDailyList loads
 * the rows for the given document and inventory, using the DocumentTypeID of the instance it runs
 * on. MaterialDailyAdjustList keeps only the lines whose count differs and gives each one an
 * adjustment type. Set DocumentTypeID and DocumentTypeIdStr on that instance before calling either
 * method; MaterialDailyList also writes the header Remark back onto it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using POSMySQL.POSControl;

namespace InventoryStockCount
{
    public class Material
    {
        public int DocumentTypeID { get; set; }
        public string DocumentTypeIdStr { get; set; }   // "adjust in,adjust out" document types
        public string Remark { get; set; }
        public int MaterialId { get; set; }
        public string MaterialCode { get; set; }
        public string MaterialName { get; set; }
        public decimal MaterialAmount { get; set; }     // counted, -1 when not counted yet
        public decimal MaterialCurrAmount { get; set; }
        public decimal UnitSmallAmount { get; set; }
        public decimal DiffAmount { get; set; }
        public string MaterialUnitName { get; set; }
        public int MaterialUnitLargeId { get; set; }
        public int MaterialUnitSmallId { get; set; }
        public int DocumentStatus { get; set; }
        public int DocumentId { get; set; }
        /// <summary>
        /// Small units per large unit, read from the materials row. Only MaterialDailyList sets it,
        /// and MaterialDailyAdjustList reuses it to convert the difference.
        /// </summary>
        private decimal unitSmallRatio;

        public List<Material> MaterialDailyList(CDBUtil dbUtil, MySqlConnection conn, int invId, int documentId)
        {
            List<Material> materialList = new List<Material>();
            DataTable dt = dbUtil.List(conn,
                "SELECT h.Remark, h.DocumentStatus, d.MaterialID, m.MaterialCode, m.MaterialName, d.ProductAmount, d.ProductCurrAmount," +
                " d.UnitID, m.UnitSmallID, m.UnitSmallRatio, u.UnitName FROM document h LEFT JOIN docdetail d ON d.DocumentID=h.DocumentID" +
                " LEFT JOIN materials m ON m.MaterialID=d.MaterialID LEFT JOIN units u ON u.UnitID=d.UnitID" +
                " WHERE h.DocumentID=@doc AND h.InventoryID=@inv AND h.DocumentTypeID=@type ORDER BY m.MaterialCode",
                "@doc", documentId, "@inv", invId, "@type", DocumentTypeID);
            foreach (DataRow row in dt.Rows)
            {
                // This runs before the skip below, so the caller's Remark is filled even when the
                // document has no detail lines; every row carries the same header value.
                Remark = row["Remark"].ToString();
                // A header without details gives one joined row whose MaterialID is null, and that
                // row produces no Material.
                if (row["MaterialID"] == DBNull.Value)
                    continue;
                Material material = new Material();
                material.DocumentTypeID = DocumentTypeID;
                material.DocumentId = documentId;
                material.DocumentStatus = Convert.ToInt32(row["DocumentStatus"]);
                material.MaterialId = Convert.ToInt32(row["MaterialID"]);
                material.MaterialCode = row["MaterialCode"].ToString();
                material.MaterialName = row["MaterialName"].ToString();
                material.MaterialAmount = Convert.ToDecimal(row["ProductAmount"]);
                material.MaterialCurrAmount = Convert.ToDecimal(row["ProductCurrAmount"]);
                material.unitSmallRatio = Convert.ToDecimal(row["UnitSmallRatio"]);
                // Current amount in small units: 4.5 at a ratio of 12 gives 54.
                material.UnitSmallAmount = material.MaterialCurrAmount * material.unitSmallRatio;
                // An uncounted line (MaterialAmount -1) gets a difference of 0, while a count of 4
                // against a current 3.5 gives +0.5.
                material.DiffAmount = material.MaterialAmount >= 0 ? material.MaterialAmount - material.MaterialCurrAmount : 0;
                material.MaterialUnitName = row["UnitName"].ToString();
                material.MaterialUnitLargeId = Convert.ToInt32(row["UnitID"]);
                material.MaterialUnitSmallId = Convert.ToInt32(row["UnitSmallID"]);
                materialList.Add(material);
            }
            return materialList;
        }

        // The counted materials whose count differs from the current amount, each typed by DocumentTypeIdStr: "in,out".
        public List<Material> MaterialDailyAdjustList(CDBUtil dbUtil, MySqlConnection conn, int invId, int documentId)
        {
            string[] adjustTypes = DocumentTypeIdStr.Split(',');
            List<Material> adjustList = new List<Material>();
            foreach (Material material in MaterialDailyList(dbUtil, conn, invId, documentId))
            {
                // Uncounted lines and unchanged lines need no adjustment.
                if (material.MaterialAmount < 0 || material.DiffAmount == 0)
                    continue;
                // A positive difference (more counted than held) takes the first type in
                // DocumentTypeIdStr and a negative one the second, so the string must hold two
                // integers or the indexing or parsing throws.
                material.DocumentTypeID = int.Parse(adjustTypes[material.DiffAmount > 0 ? 0 : 1]);
                // Replaces the current-stock value with the size of the difference in small units:
                // -0.5 at a ratio of 12 gives 6.
                material.UnitSmallAmount = Math.Abs(material.DiffAmount) * material.unitSmallRatio;
                adjustList.Add(material);
            }
            return adjustList;
        }
    }
}
