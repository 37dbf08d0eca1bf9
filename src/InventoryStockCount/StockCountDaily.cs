/*
 * Drives the daily stock count of one inventory through the document and docdetail tables. The
 * constructor reads the inventory's shop and operation date. GetWorkingStockDocument finds the
 * day's count, SaveCountData creates an open count with its rows, and ApproveStockCount approves
 * it and writes adjustment documents. DocumentId, DocumentDate and Remark are shared state:
 * approval uses the DocumentId set by an earlier load, save or update, and every inserted document
 * takes DocumentDate and Remark.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using POSMySQL.POSControl;

namespace InventoryStockCount
{
    public class StockCountDaily
    {
        const int TransferDocumentTypeId = 10;   // month carry-forward
        CDBUtil dbUtil = new CDBUtil();
        int invId;

        public int DocumentTypeId { get; set; }
        public int DocumentId { get; set; }
        public DateTime DocumentDate { get; set; }
        public int DocumentStatus { get; set; }
        public int ShopId { get; set; }
        public string Remark { get; set; }
        public string RefResultText { get; set; }

        public StockCountDaily(MySqlConnection conn, int invId)
        {
            this.invId = invId;
            DocumentTypeId = 24;
            // The inventory row must exist; with no match, Rows[0] throws and no object is built.
            DataRow row = dbUtil.List(conn, "SELECT ShopID, OperationDate FROM inventory WHERE InventoryID=@inv", "@inv", invId).Rows[0];
            ShopId = Convert.ToInt32(row["ShopID"]);
            DocumentDate = Convert.ToDateTime(row["OperationDate"]);
        }

        public bool CheckCountStockWeeklyDay(CDBUtil dbUtil, MySqlConnection conn)
        {
            // MySQL DAYOFWEEK gives 1 for Sunday through 7 for Saturday, so subtracting one
            // compares WeeklyCountDay on a 0 to 6 scale; an OperationDate on a Monday gives 2 - 1
            // = 1.
            return dbUtil.List(conn, "SELECT InventoryID FROM inventory WHERE InventoryID=@inv AND WeeklyCountDay=DAYOFWEEK(OperationDate)-1",
                "@inv", invId).Rows.Count > 0;
        }

        public bool CheckTransferDocument(CDBUtil dbUtil, MySqlConnection conn, int invId, ref DateTime lastTransferDate)
        {
            // This uses the invId argument, not the field. MAX over no rows still returns one row
            // holding NULL, so the DBNull check catches an inventory with no approved document of
            // this type and leaves lastTransferDate unchanged.
            object last = dbUtil.List(conn, "SELECT MAX(DocumentDate) FROM document WHERE InventoryID=@inv AND DocumentTypeID=@type AND DocumentStatus=2",
                "@inv", invId, "@type", TransferDocumentTypeId).Rows[0][0];
            if (last == DBNull.Value)
                return false;
            lastTransferDate = Convert.ToDateTime(last);
            return true;
        }

        // Loads the day's count document that is not cancelled; true when it is approved.
        public bool GetWorkingStockDocument(CDBUtil dbUtil, MySqlConnection conn, DateTime operationDate)
        {
            // These are reset before the query, so on a false return DocumentId 0 means nothing
            // was found and a nonzero id means an open document exists; DocumentStatus keeps its
            // old value when nothing is found.
            DocumentId = 0;
            DocumentDate = operationDate;
            DataTable dt = dbUtil.List(conn, "SELECT DocumentID, DocumentStatus FROM document WHERE InventoryID=@inv AND DocumentTypeID=@type" +
                " AND DocumentDate=@date AND DocumentStatus<>99 ORDER BY DocumentID DESC LIMIT 1",
                "@inv", invId, "@type", DocumentTypeId, "@date", operationDate.Date);
            if (dt.Rows.Count == 0)
                return false;
            DocumentId = Convert.ToInt32(dt.Rows[0]["DocumentID"]);
            DocumentStatus = Convert.ToInt32(dt.Rows[0]["DocumentStatus"]);
            return DocumentStatus == 2;
        }

        public bool SaveCountData(CDBUtil dbUtil, MySqlConnection conn, int staffId, List<Material> materials)
        {
            try
            {
                // The four arrays below come from the same list, so they share the length the
                // array overload loops over. A MySqlException from this insert reaches the catch
                // below, while one raised during the detail writes is caught inside
                // StockCount_AddDocDetail and reported through result.
                DocumentId = InsertDocument(conn, DocumentTypeId, 1, staffId);
                string result = "";
                bool saved = POSInventoryPOROModule.POSInventoryPOROModule.StockCount_AddDocDetail(dbUtil, conn, DocumentId, invId,
                    materials.ConvertAll(m => m.MaterialId).ToArray(), materials.ConvertAll(m => m.MaterialCurrAmount).ToArray(),
                    materials.ConvertAll(m => m.MaterialAmount).ToArray(), materials.ConvertAll(m => m.MaterialUnitLargeId).ToArray(), false, ref result);
                RefResultText = result;
                return saved;
            }
            catch (MySqlException ex)
            {
                RefResultText = ex.Message;
                return false;
            }
        }

        public bool UpdateStockCount(CDBUtil dbUtil, MySqlConnection conn, int documentId, int invId, int staffId)
        {
            // DocumentId is set even when no row is updated, so a later ApproveStockCount targets
            // this id.
            DocumentId = documentId;
            return dbUtil.sqlExecute(conn, "UPDATE document SET Remark=@remark, UpdateBy=@staff, UpdateDate=NOW()" +
                " WHERE DocumentID=@doc AND InventoryID=@inv AND DocumentStatus=1",
                "@remark", Remark, "@staff", staffId, "@doc", documentId, "@inv", invId) > 0;
        }

        // True when a later document of that type, not cancelled, exists in the inventory.
        public bool CheckOvertimeOfThisDocument(MySqlConnection conn, int documentTypeId, DateTime documentDate)
        {
            // Only the dates are compared, so a document on any later day counts and one on the
            // same day does not.
            return dbUtil.List(conn, "SELECT DocumentID FROM document WHERE InventoryID=@inv AND DocumentTypeID=@type AND DocumentDate>@date AND DocumentStatus<>99",
                "@inv", invId, "@type", documentTypeId, "@date", documentDate.Date).Rows.Count > 0;
        }

        // Approves the open count document and writes one approved adjustment document per type in adjustList.
        public bool ApproveStockCount(CDBUtil dbUtil, MySqlConnection conn, int invId, int staffId, string remark, List<Material> adjustList)
        {
            // Zero affected rows (the document is not open, is of another type, or DocumentId is
            // unset) returns here before any adjustment is written.
            if (dbUtil.sqlExecute(conn, "UPDATE document SET DocumentStatus=2, Remark=@remark, ApproveBy=@staff, ApproveDate=NOW()" +
                " WHERE DocumentID=@doc AND InventoryID=@inv AND DocumentTypeID=@type AND DocumentStatus=1",
                "@remark", remark, "@staff", staffId, "@doc", DocumentId, "@inv", invId, "@type", DocumentTypeId) == 0)
                return false;
            // An empty adjustList only approves the count and returns true. Each type group
            // becomes one approved document, which carries the Remark property rather than the
            // remark argument.
            foreach (IGrouping<int, Material> adjustType in adjustList.GroupBy(m => m.DocumentTypeID))
            {
                int adjustDocumentId = InsertDocument(conn, adjustType.Key, 2, staffId);
                // ProductAmount is the absolute DiffAmount, so a difference of -3 is stored as 3
                // and the direction comes from the adjustment type. The affected-row counts of
                // these inserts are not checked.
                foreach (Material material in adjustType)
                    dbUtil.sqlExecute(conn, "INSERT INTO docdetail (DocumentID, MaterialID, ProductAmount, ProductCurrAmount, UnitID, UnitSmallAmount)" +
                        " VALUES (@doc, @mat, @amount, @curr, @unit, @small)", "@doc", adjustDocumentId, "@mat", material.MaterialId,
                        "@amount", Math.Abs(material.DiffAmount), "@curr", material.MaterialCurrAmount, "@unit", material.MaterialUnitLargeId,
                        "@small", material.UnitSmallAmount);
            }
            return true;
        }

        int InsertDocument(MySqlConnection conn, int documentTypeId, int status, int staffId)
        {
            // The IF expressions fill ApproveBy and ApproveDate only for status 2 and leave them
            // NULL for an open document.
            dbUtil.sqlExecute(conn, "INSERT INTO document (InventoryID, DocumentTypeID, DocumentDate, DocumentStatus, Remark, InputBy, InsertDate," +
                " ApproveBy, ApproveDate) VALUES (@inv, @type, @date, @status, @remark, @staff, NOW(), IF(@status=2, @staff, NULL), IF(@status=2, NOW(), NULL))",
                "@inv", invId, "@type", documentTypeId, "@date", DocumentDate.Date, "@status", status, "@remark", Remark, "@staff", staffId);
            // LAST_INSERT_ID is kept per MySQL connection, so it must run on the same conn as the
            // insert to return this document's id.
            return Convert.ToInt32(dbUtil.List(conn, "SELECT LAST_INSERT_ID()").Rows[0][0]);
        }
    }
}
