/*
 * Reads and cancels document rows of one inventory. Document loads a document's id and date only
 * when the document belongs to the given inventory. CancelDocument keeps the keys a cancel needs
 * and moves a matching open document (status 1) to status 99, recording the cancelling staff and
 * the time.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using POSMySQL.POSControl;

namespace InventoryStockCount
{
    public class Document
    {
        public int DocumentId { get; set; }
        public DateTime DocumentDate { get; set; }

        public void DocumentData(MySqlConnection conn, int documentId, int invId)
        {
            DataTable dt = new CDBUtil().List(conn, "SELECT DocumentID, DocumentDate FROM document WHERE DocumentID=@doc AND InventoryID=@inv",
                "@doc", documentId, "@inv", invId);
            // When no row matches, both properties keep their previous values, so a caller cannot
            // tell a miss from an earlier load.
            if (dt.Rows.Count == 0)
                return;
            DocumentId = Convert.ToInt32(dt.Rows[0]["DocumentID"]);
            DocumentDate = Convert.ToDateTime(dt.Rows[0]["DocumentDate"]);
        }
    }

    public class CancelDocument
    {
        int documentId, invId, documentTypeId, staffId;

        public CancelDocument(int documentId, int invId, int documentTypeId, int staffId)
        {
            this.documentId = documentId;
            this.invId = invId;
            this.documentTypeId = documentTypeId;
            this.staffId = staffId;
        }

        // Cancels the document when it is open; false when none was.
        public bool CancelStockCountDocument(CDBUtil dbUtil, MySqlConnection conn)
        {
            // A second cancel, or a cancel on an approved document, matches no row and returns
            // false.
            return dbUtil.sqlExecute(conn, "UPDATE document SET DocumentStatus=99, CancelBy=@staff, CancelDate=NOW()" +
                " WHERE DocumentID=@doc AND InventoryID=@inv AND DocumentTypeID=@type AND DocumentStatus=1",
                "@staff", staffId, "@doc", documentId, "@inv", invId, "@type", documentTypeId) > 0;
        }
    }
}
