/*
 * Reads past daily count documents for display. stockCountDailyHistory joins each document to its
 * inventory and to the staff who entered and approved it, turning each row into a new
 * StockCountHistory. stockCountDailyHistoryDetail loads one document's material rows through
 * Material and copies that document's remark onto the instance it is called on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using POSMySQL.POSControl;

namespace InventoryStockCount
{
    public class StockCountHistory
    {
        public int DocumentId { get; set; }
        public int ShopId { get; set; }
        public DateTime DocumentDate { get; set; }
        public int DocumentStatus { get; set; }
        public string Remark { get; set; }
        public DateTime ApproveDate { get; set; }
        public string StaffCode { get; set; }
        public string StaffFirstName { get; set; }
        public string StaffLastName { get; set; }
        public string ApproveStaffCode { get; set; }
        public string ApproveStaffFirstName { get; set; }
        public string ApproveStaffLastName { get; set; }

        // The inventory's daily count documents dated from dateFrom to dateTo.
        public List<StockCountHistory> stockCountDailyHistory(CDBUtil dbUtil, MySqlConnection conn, int invId, DateTime dateFrom, DateTime dateTo)
        {
            List<StockCountHistory> historyList = new List<StockCountHistory>();
            // BETWEEN includes both ends and both bounds are cut to dates, so a dateFrom equal to
            // dateTo returns that single day. The LEFT JOINs with IFNULL turn a missing staff row
            // into empty strings instead of NULL, so the ToString calls below never see DBNull.
            DataTable dt = dbUtil.List(conn,
                "SELECT h.DocumentID, i.ShopID, h.DocumentDate, h.DocumentStatus, IFNULL(h.Remark, '') AS Remark, h.ApproveDate," +
                " IFNULL(s.StaffCode, '') AS StaffCode, IFNULL(s.StaffFirstName, '') AS StaffFirstName, IFNULL(s.StaffLastName, '') AS StaffLastName," +
                " IFNULL(a.StaffCode, '') AS ApproveStaffCode, IFNULL(a.StaffFirstName, '') AS ApproveStaffFirstName, IFNULL(a.StaffLastName, '') AS ApproveStaffLastName" +
                " FROM document h JOIN inventory i ON i.InventoryID=h.InventoryID" +
                " LEFT JOIN staffs s ON s.StaffID=h.InputBy LEFT JOIN staffs a ON a.StaffID=h.ApproveBy" +
                " WHERE h.InventoryID=@inv AND h.DocumentTypeID=24 AND h.DocumentDate BETWEEN @from AND @to ORDER BY h.DocumentDate, h.DocumentID",
                "@inv", invId, "@from", dateFrom.Date, "@to", dateTo.Date);
            // Rows keep the query's order, by date and then by id, and an empty result gives an
            // empty list.
            foreach (DataRow row in dt.Rows)
            {
                StockCountHistory history = new StockCountHistory();
                history.DocumentId = Convert.ToInt32(row["DocumentID"]);
                history.ShopId = Convert.ToInt32(row["ShopID"]);
                history.DocumentDate = Convert.ToDateTime(row["DocumentDate"]);
                history.DocumentStatus = Convert.ToInt32(row["DocumentStatus"]);
                history.Remark = row["Remark"].ToString();
                // An unapproved document has a NULL ApproveDate, which is stored as
                // DateTime.MinValue because the property cannot hold null.
                history.ApproveDate = row["ApproveDate"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["ApproveDate"]);
                history.StaffCode = row["StaffCode"].ToString();
                history.StaffFirstName = row["StaffFirstName"].ToString();
                history.StaffLastName = row["StaffLastName"].ToString();
                history.ApproveStaffCode = row["ApproveStaffCode"].ToString();
                history.ApproveStaffFirstName = row["ApproveStaffFirstName"].ToString();
                history.ApproveStaffLastName = row["ApproveStaffLastName"].ToString();
                historyList.Add(history);
            }
            return historyList;
        }

        // The document's rows; only the counted ones when approved is true.
        public List<Material> stockCountDailyHistoryDetail(CDBUtil dbUtil, MySqlConnection conn, int invId, int documentId, bool approved)
        {
            Material stockCountMat = new Material();
            stockCountMat.DocumentTypeID = 24;
            List<Material> materialList = stockCountMat.MaterialDailyList(dbUtil, conn, invId, documentId);
            // Remark is read from stockCountMat after the list call and set on this instance, not
            // on any returned material.
            Remark = stockCountMat.Remark;
            // For approved documents, rows with a MaterialAmount below zero are dropped; a row
            // with 0 stays.
            return approved ? materialList.FindAll(m => m.MaterialAmount >= 0) : materialList;
        }
    }
}
