/*
 * Serves the daily stock count screen through JSON responses: Page_Load opens a MySQL connection,
 * loads number and date formats for the requested language, then runs one handler chosen by the
 * "action" request parameter. The handlers share the page fields. conn and formatClass/culture are
 * set up once per request. dtStockCountColumn must be loaded before dtStockCountData, because the
 * data query takes the column table. dtStockCountData is also cached in Session so that a later
 * findMaterial request can search it. Loading, saving, recalculating and approving all go through
 * the InventoryStockCount and POSInventoryPOROModule classes, and each handler writes its own
 * response text by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Globalization;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using LoggingErrorMessage;
using POSMySQL.POSControl;
using InventoryStockCount;
using POSInventoryStockCardModule;
using POSInventoryPOROModule;

public partial class Inventory_DataXML_DailyStockDataXML : System.Web.UI.Page
{
    /// <summary>
    /// Shared database helper, passed to nearly every module call together with conn.
    /// </summary>
    POSMySQL.POSControl.CDBUtil dbUtil = new POSMySQL.POSControl.CDBUtil();
    /// <summary>
    /// Replaced in Page_Load by EstablishConnection and closed in Page_Unload; if connecting
    /// throws, the handlers still run on this initial unopened connection.
    /// </summary>
    MySql.Data.MySqlClient.MySqlConnection conn = new MySql.Data.MySqlClient.MySqlConnection();
    /// <summary>
    /// Column definition for the stock-count view, filled by GetDailyStockCountColumn and required
    /// as input by GetDailyStockData.
    /// </summary>
    DataTable dtStockCountColumn = new DataTable();
    /// <summary>
    /// One row per material for the operation date; read by RecalculateStockCount,
    /// SaveStockCountMaterial and the parameterless GenerateXMLData, and restored from Session by
    /// FindMaterial.
    /// </summary>
    DataTable dtStockCountData = new DataTable();
    /// <summary>
    /// Overwritten from the "langId" parameter; Convert.ToInt32 turns a missing parameter into 0
    /// rather than keeping 1.
    /// </summary>
    int langId = 1;

    /// <summary>
    /// Stays null if the format lookup fails; ToString with a null provider then formats with the
    /// thread's current culture.
    /// </summary>
    private CultureInfo culture;
    /// <summary>
    /// Filled by FormatParam; its MaterialQtyFormat, FullDateFormat and FullDateTimeFormat strings
    /// drive every number and date in the responses.
    /// </summary>
    FormatClass formatClass = new FormatClass();
    UtilityFunction posUtil = new UtilityFunction();

    protected void Page_Load(object sender, EventArgs e)
    {
        string action = Request.Params.Get("action");

        if (action != "")
        {
            try
            {
                conn = dbUtil.EstablishConnection();

                #region culture
                // Failures in parsing langId or loading formats are swallowed, so the request
                // continues with whatever formatClass and culture hold at that point.
                try
                {
                    langId = Convert.ToInt32(Request.Params.Get("langId"));
                    posUtil.FormatParam(ref formatClass, langId, conn);
                    culture = new CultureInfo(formatClass.CultureString);
                }
                catch { }
                #endregion
            }
            catch (Exception ex)
            {
                // A connection failure is only logged; the switch below still dispatches the
                // action.
                LoggingErrorMessage.LoggingErrorMessage.WriteErrorLog(Server.MapPath("../../LogFiles") + System.IO.Path.DirectorySeparatorChar, "StockCountDaily", "Connect Database", ex.ToString());
            }
            // An action that matches no case writes no response body.
            switch (action)
            {
                case "load":
                    LoadData();
                    break;
                case "save":
                    SaveData();
                    break;
                case "approve":
                    ApproveDocument();
                    break;
                case "history":
                    StockCountHistory();
                    break;
                case "historyDetail":
                    StockCountHistoryDetail();
                    break;
                case "getCountDate":
                    GetCountDate();
                    break;
                case "cancelDocument":
                    CancelDocument();
                    break;
                case "updateStockCount":
                    UpdateStockCount();
                    break;
                case "findMaterial":
                    FindMaterial();
                    break;
            }
        }
    }



    /// <summary>
    /// Closes the connection at the end of every request, including requests where no handler ran.
    /// </summary>
    protected void Page_Unload(object sender, EventArgs e)
    {
        conn.Close();
    }

    /// <summary>
    /// Rewrites all detail lines of an existing daily count document from fresh stock data. It
    /// reads the document's saved materials and reloads the stock table for operationDate. For each
    /// stock row with a matching MaterialID, it takes the current amount from the table and the
    /// counted amount and unit from the saved line. It then stores all lines in one
    /// StockCount_AddDocDetail call.
    /// </summary>
    public void RecalculateStockCount(int invId, int documentId, int staffId, DateTime operationDate)
    {
        InventoryStockCount.Material stockCountMat = new InventoryStockCount.Material();
        // The same two settings are applied in LoadData and ApproveDocument before material lists
        // are read.
        stockCountMat.DocumentTypeID = 24;
        stockCountMat.DocumentTypeIdStr = "18,19";
        List<Material> materialList = stockCountMat.MaterialDailyList(dbUtil, conn, invId, documentId);

        // The column table must be loaded first because GetDailyStockData passes it to the data
        // query; this also refreshes the Session cache.
        GetDailyStockCountColumn();
        GetDailyStockData(operationDate);
        // The four arrays are indexed by stock row; a row with no saved material keeps 0 in every
        // slot.
        int[] stockCount_MatId = new int[dtStockCountData.Rows.Count];
        decimal[] stockCount_MatCurrAmount = new decimal[dtStockCountData.Rows.Count];
        decimal[] stockCount_MatAmount = new decimal[dtStockCountData.Rows.Count];
        int[] stockCount_MatUnitId = new int[dtStockCountData.Rows.Count];
        for (int i = 0; i < dtStockCountData.Rows.Count; i++)
        {
            try
            {
                for (int s = 0; s < materialList.Count; s++)
                {
                    // Every stock row is compared with every saved material; if two saved entries
                    // share an id, the later one overwrites the slots.
                    if (Convert.ToInt32(dtStockCountData.Rows[i]["MaterialID"]) == materialList[s].MaterialId)
                    {
                        stockCount_MatId[i] = materialList[s].MaterialId;
                        // Converts the row's Summary value into the stock-count unit, so the
                        // current amount sits in the same unit as the counted amount.
                        stockCount_MatCurrAmount[i] = POSInventoryStockCardModule.StockCardModule.ConvertMaterialAmountInStockCountToStockCountUnit(dtStockCountData, i, "Summary");
                        // Any negative saved count collapses to -1, the value GenerateXMLData
                        // treats as "not counted": -3 becomes -1, while 0 and 2.5 stay as they
                        // are.
                        stockCount_MatAmount[i] = materialList[s].MaterialAmount >= 0 ? materialList[s].MaterialAmount : -1;
                        stockCount_MatUnitId[i] = materialList[s].MaterialUnitLargeId;
                    }
                }
            }
            catch (Exception ex)
            {
                // An error on one row is logged and the loop moves on to the next row.
                LoggingErrorMessage.LoggingErrorMessage.WriteErrorLog(Server.MapPath("../../LogFiles/"), "DailyStockDataXML.aspx", "Recalculate Stockcount", ex.Message);
            }
        }
        string result = "";


        // On failure only the message returned through result is logged; callers get no signal and
        // carry on.
        if (!POSInventoryPOROModule.POSInventoryPOROModule.StockCount_AddDocDetail(dbUtil, conn, documentId, invId,
                                                                    stockCount_MatId, stockCount_MatCurrAmount,
                                                                    stockCount_MatAmount,
                                                                    stockCount_MatUnitId, true, ref result))
            LoggingErrorMessage.LoggingErrorMessage.WriteErrorLog(Server.MapPath("../../LogFiles/"), "DailyStockDataXML.aspx", "Recalculate Stockcount", result);
    }


    /// <summary>
    /// Returns the server's current time, formatted with FullDateFormat, as {"countDate": "..."}.
    /// </summary>
    protected void GetCountDate()
    {
        Response.Clear();
        Response.ContentType = "application/json";
        Response.Write("{\"countDate\":\"" + DateTime.Now.ToString(formatClass.FullDateFormat, culture) + "\"}");
    }

    /// <summary>
    /// Loads the lines of one stored daily count and renders them as the grid JSON. Status 2 is
    /// loaded with the history-detail flag set, and every other status with it cleared. The given
    /// status and id are echoed back at the end of the response.
    /// </summary>
    protected void StockCountHistoryDetail()
    {
        bool historyDetail = false;

        int documentStatus = int.Parse(Request.Params.Get("documentStatus"));
        if (documentStatus == 2)//Load for approve
        {
            historyDetail = true;
        }
        else
        {
            historyDetail = false;
        }
        int invId = int.Parse(Request.Params.Get("invId"));

        // Unlike the int.Parse calls here, Convert.ToInt32 yields 0 when documentId is missing
        // instead of throwing.
        int documentId = Convert.ToInt32(Request.Params["documentId"]);


        InventoryStockCount.StockCountHistory stockCountHis = new StockCountHistory();
        List<Material> stockCountMaterialList = stockCountHis.stockCountDailyHistoryDetail(dbUtil, conn, invId, documentId, historyDetail);

        GenerateXMLData(stockCountMaterialList,
            stockCountHis.Remark, documentId, documentStatus);
    }


    /// <summary>
    /// Lists daily count documents between two dates, each built from separate day, month and year
    /// parameters.
    /// </summary>
    protected void StockCountHistory()
    {
        int dateFrom = int.Parse(Request.Params.Get("dateFrom"));
        int monthFrom = int.Parse(Request.Params.Get("monthFrom"));
        int yearFrom = int.Parse(Request.Params.Get("yearFrom"));
        int dateTo = int.Parse(Request.Params.Get("dateTo"));
        int monthTo = int.Parse(Request.Params.Get("monthTo"));
        int yearTo = int.Parse(Request.Params.Get("yearTo"));
        // new DateTime throws for a day that does not exist in the given month, so no history
        // response is written.
        DateTime dateBegin = new DateTime(yearFrom, monthFrom, dateFrom);
        DateTime dateEnd = new DateTime(yearTo, monthTo, dateTo);
        int invId = int.Parse(Request.Params.Get("invId"));

        InventoryStockCount.StockCountHistory stockCountHis = new StockCountHistory();
        List<StockCountHistory> stockCountHistoryList = stockCountHis.stockCountDailyHistory(dbUtil, conn, invId, dateBegin, dateEnd);
        GenerateHistoryXMLData(stockCountHistoryList);
    }

    /// <summary>
    /// Approves a daily count document. It loads the document, then rejects it with approve "-1"
    /// when the overtime check returns true. Otherwise it recalculates the lines, reads the
    /// adjustment list, and returns "1" or "0" depending on ApproveStockCount.
    /// </summary>
    protected void ApproveDocument()
    {
        int invId = int.Parse(Request.Params.Get("invId"));
        int StaffID = int.Parse(Request.Params.Get("StaffID"));
        int documentId = int.Parse(Request.Params.Get("documentId"));

        string remark = "";

        InventoryStockCount.Document document = new InventoryStockCount.Document();
        document.DocumentData(conn, documentId, invId);

        InventoryStockCount.StockCountDaily posControl = new InventoryStockCount.StockCountDaily(conn, invId);
        posControl.DocumentDate = document.DocumentDate;
        posControl.DocumentId = document.DocumentId;


        // When this returns true, nothing is recalculated or approved.
        bool overTimeCount = posControl.CheckOvertimeOfThisDocument(conn, posControl.DocumentTypeId, posControl.DocumentDate);


        if (!overTimeCount)
        {
            // Runs before MaterialDailyAdjustList, so the adjustment list is read after the
            // document's lines have been rewritten from current stock.
            RecalculateStockCount(invId, documentId, StaffID, posControl.DocumentDate);

            InventoryStockCount.Material stockCountMat = new InventoryStockCount.Material();
            stockCountMat.DocumentTypeID = 24;
            stockCountMat.DocumentTypeIdStr = "18,19";
            List<Material> adjustMatList = stockCountMat.MaterialDailyAdjustList(dbUtil, conn, invId, posControl.DocumentId);

            if (Request.Params["remark"] != null)
            {
                remark = Request.Params["remark"];
                // Single quotes are stripped from the remark before it is passed on.
                remark = remark.Replace("'", string.Empty);
            }

            if (posControl.ApproveStockCount(dbUtil, conn, invId, StaffID, remark, adjustMatList))
            {
                Response.Write("{\"approve\":\"1\", \"mesg\":\"Approve เรียบร้อย\"}");
            }
            else
            {
                Response.Write("{\"approve\":\"0\", \"mesg\":\"ไม่สามารถ Approve ได้\"}");
            }
        }
        else
        {
            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write("{\"approve\":\"-1\", \"mesg\":\"ไม่สามารถ Approve ได้\"}");
        }
    }

    /// <summary>
    /// Saves the count for one material line and returns the stored count and its difference from
    /// the summary. With summary 10, a count of 7 gives diffAmount "&lt;span&gt;-3&lt;/span&gt;",
    /// 12 gives "+2", and 10 gives 0 in MaterialQtyFormat.
    /// </summary>
    protected void UpdateStockCount()
    {
        int invId = int.Parse(Request.Params.Get("invId"));
        int StaffID = int.Parse(Request.Params.Get("StaffID"));
        int documentId = int.Parse(Request.Params.Get("documentId"));
        int materialId = int.Parse(Request.Params.Get("materialId"));
        decimal summaryAmount = decimal.Parse(Request.Params.Get("summaryAmount"));
        decimal countAmount = decimal.Parse(Request.Params.Get("countAmount"));
        int unitLargeId = int.Parse(Request.Params.Get("unitLargeId"));

        string result = "";
        try
        {
            // A negative count is stored as 0, so -5 is saved and reported as 0.
            if (countAmount < 0)
                countAmount = 0;
        }
        catch { }
        // Single-material overload of the same call RecalculateStockCount uses with arrays.
        if (POSInventoryPOROModule.POSInventoryPOROModule.StockCount_AddDocDetail(dbUtil, conn, documentId, invId, materialId, summaryAmount, countAmount, unitLargeId, true, ref result))
        {
            // Default text, used when count equals summary.
            string diffAmountFormat = 0.ToString(formatClass.MaterialQtyFormat, culture);
            decimal diffAmount = countAmount - summaryAmount;
            if (diffAmount < 0)
            {
                diffAmountFormat = "<span>" + diffAmount.ToString(formatClass.MaterialQtyFormat, culture) + "</span>";
            }
            else if (diffAmount > 0)
            {
                diffAmountFormat = "+" + diffAmount.ToString(formatClass.MaterialQtyFormat, culture);
            }


            StringBuilder returnList = new StringBuilder("{");

            returnList.Append("\"update_status\":1,");
            returnList.Append("\"countAmount\":\"" + countAmount.ToString(formatClass.MaterialQtyFormat, culture)
                + "\", \"diffAmount\":\"" + diffAmountFormat + "\"");

            returnList.Append("}");

            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write(returnList);
        }
        else
        {
            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write("{\"update_status\":0}");
        }
    }

    /// <summary>
    /// Builds one Material per row of dtStockCountData, which must already be loaded, and saves
    /// them as a new daily count. On failure it writes the error JSON and returns false. On success
    /// it writes nothing, so the caller must produce the response.
    /// </summary>
    protected bool SaveStockCountMaterial()
    {
        string autoCount = "0";
        try
        {
            // The Params indexer gives null for a missing key, so autoCount then holds null and is
            // treated like any value other than "1".
            autoCount = Request.Params["autoCount"];
        }
        catch (Exception)
        {
        }

        List<InventoryStockCount.Material> materialListXML = new List<InventoryStockCount.Material>();
        for (int r = 0; r < dtStockCountData.Rows.Count; r++)
        {
            decimal summaryInCountUnit = POSInventoryStockCardModule.StockCardModule.ConvertMaterialAmountInStockCountToStockCountUnit(dtStockCountData, r, "Summary");
            InventoryStockCount.Material materialInvent = new Material();
            materialInvent.MaterialId = int.Parse(dtStockCountData.Rows[r]["MaterialID"].ToString());
            // With autoCount "1" and a summary of 12 the line starts counted at 12; otherwise it
            // starts at -1, meaning not yet counted.
            materialInvent.MaterialAmount = autoCount == "1" ? summaryInCountUnit : -1;
            materialInvent.MaterialCurrAmount = summaryInCountUnit;
            // UnitLargeID is stored as the line's unit, matching the unit
            // ConvertMaterialAmountInStockCountToStockCountUnit converts into.
            materialInvent.MaterialUnitLargeId = int.Parse(dtStockCountData.Rows[r]["UnitLargeID"].ToString());
            materialListXML.Add(materialInvent);
        }

        string remark = "";
        if (Request.Params.Get("remark") != null)
        {
            remark = Request.Params["remark"];
            remark = remark.Replace("'", string.Empty);
        }
        int invId = int.Parse(Request.Params.Get("invId"));
        int StaffID = int.Parse(Request.Params.Get("StaffID"));
        InventoryStockCount.StockCountDaily posControl = new InventoryStockCount.StockCountDaily(conn, invId);
        posControl.Remark = remark;
        // The module's RefResultText explains the failure and is written to the log.
        if (posControl.SaveCountData(dbUtil, conn, StaffID, materialListXML) == false)
        {
            LoggingErrorMessage.LoggingErrorMessage.WriteErrorLog(Server.MapPath("../../LogFiles/"), "DailyStockDataXML.aspx", "SaveCountData", posControl.RefResultText);
            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write("{\"save\":\"0\", \"mesg\":\"Error! ไม่สามารถทำการบันทึกข้อมูลได้\", \"logPath\":\"../../LogFiles/WeeklyStockDataXML.txt\"}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Saves the remark and status of an existing document through UpdateStockCount. On success it
    /// returns the document and shop ids read from posControl after the call. On failure it writes
    /// no response.
    /// </summary>
    protected void SaveData()
    {
        int invId = int.Parse(Request.Params.Get("invId"));
        int StaffID = int.Parse(Request.Params.Get("StaffID"));
        int documentId = int.Parse(Request.Params.Get("documentId"));

        string remark = "";
        if (Request.Params.Get("remark") != null)
        {
            // Removes double quotes, single quotes and tabs and trims the ends, so the remark '
            // "ok" ' becomes 'ok'.
            remark = Request.Params["remark"].Replace("\"", String.Empty).Replace("'", String.Empty).Replace("\t", string.Empty).Trim().Replace("'", String.Empty).Trim();
        }

        InventoryStockCount.StockCountDaily posControl = new InventoryStockCount.StockCountDaily(conn, invId);
        posControl.Remark = remark;
        if (posControl.UpdateStockCount(dbUtil, conn, documentId, invId, StaffID))
        {
            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write("{\"save\":\"1\", \"documentId\":\"" + posControl.DocumentId + "\", \"shopId\":\"" + posControl.ShopId + "\"}");
        }
    }

    /// <summary>
    /// Builds the count screen for the current operation date. It returns weeklyCount 1 on a weekly
    /// count day. When the last transfer check fails, or its date falls in another month or year
    /// than the working document, it returns approve "99". Otherwise it renders the working
    /// document, or creates one from current stock and reloads.
    /// </summary>
    protected void LoadData()
    {
        int invId = int.Parse(Request.Params.Get("invId"));
        int StaffID = int.Parse(Request.Params.Get("StaffID"));

        InventoryStockCount.StockCountDaily posControl = new InventoryStockCount.StockCountDaily(conn, invId);

        DateTime operationDate;

        POSInventoryPOROModule.POSInventoryPOROModule inv = new POSInventoryPOROModule.POSInventoryPOROModule(dbUtil, conn, StaffID, invId, langId);
        // This date selects both the working document and the stock rows shown.
        operationDate = inv.Inventory_GetCurrentOperationDate(dbUtil, conn, invId);

        // A weekly count day takes priority over every other check.
        if (posControl.CheckCountStockWeeklyDay(dbUtil, conn))
        {
            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write("{\"weeklyCount\":1}");
            return;
        }


        DateTime lastDailyStockCountDate = DateTime.Now;
        // The ref date starts at now and is passed by reference to CheckTransferDocument; it is
        // compared below only when the check returns true.
        bool lastDocTransfer = posControl.CheckTransferDocument(dbUtil, conn, invId, ref lastDailyStockCountDate);

        // DocumentId, DocumentDate and DocumentStatus are read from posControl after this call, so
        // it has to run before the checks that follow.
        bool workingDoc = posControl.GetWorkingStockDocument(dbUtil, conn, operationDate);


        // Both month and year must match: a last count date in month 3 against a document dated in
        // month 4 ends in the "99" response.
        if (lastDocTransfer)
        {
            if (lastDailyStockCountDate.Month == posControl.DocumentDate.Month)
            {
                if (lastDailyStockCountDate.Year == posControl.DocumentDate.Year)
                {
                    InventoryStockCount.Material stockCountMat = new InventoryStockCount.Material();
                    stockCountMat.DocumentTypeID = 24;
                    stockCountMat.DocumentTypeIdStr = "18,19";
                    if (posControl.DocumentId != 0)
                    {
                        // Lines are rebuilt from current stock only when GetWorkingStockDocument
                        // returned false.
                        if (!workingDoc)
                            RecalculateStockCount(invId, posControl.DocumentId, StaffID, operationDate);

                        List<Material> materialList = stockCountMat.MaterialDailyList(dbUtil, conn, invId, posControl.DocumentId);
                        GenerateXMLData(materialList,
                            stockCountMat.Remark, posControl.DocumentId, posControl.DocumentStatus);
                    }
                    else
                    {
                        #region generateXMLData for not save doc data.
                        // No document exists yet: the stock rows are loaded and, if there are any,
                        // saved as a new document.
                        GetDailyStockCountColumn();
                        GetDailyStockData(operationDate);
                        if (dtStockCountData.Rows.Count > 0)
                        {
                            // The recursive call repeats every check and, when the save has left
                            // the inventory with a working document, renders that document through
                            // the DocumentId branch. When the save fails, SaveStockCountMaterial
                            // has already written the error response.
                            if (SaveStockCountMaterial())
                                LoadData();
                        }
                        else
                        {
                            // No stock rows: the parameterless overload answers with found false.
                            GenerateXMLData();
                        }
                        #endregion
                    }
                    // Returning here keeps the "99" message from being appended after a grid
                    // response.
                    return;
                }
            }
        }
        Response.Clear();
        Response.ContentType = "application/json";
        // Sent whenever the transfer check or the month and year match fails.
        Response.Write("{\"approve\":\"99\", \"mesg\":\"คุณต้องทำการยกยอดของเดือนที่แล้วก่อนจึงจะสามารถทำการนับสต๊อกของเดือนนี้ได้\"}");


    }

    /// <summary>
    /// Searches the stock table cached in Session by GetDailyStockData for an exact material code.
    /// Without a cached table it writes nothing; with no match it returns found "0".
    /// </summary>
    protected void FindMaterial()
    {
        string matCode = "";
        if (Request.Params.Get("matCode") != null)
            matCode = Request.Params.Get("matCode");
        if (Session["DailyStockCountData"] != null)
        {
            dtStockCountData = (DataTable)Session["DailyStockCountData"];
            // Single quotes are doubled for the DataTable filter syntax, so the code A'B becomes
            // 'A''B'.
            DataRow[] returnSearch = dtStockCountData.Select("MaterialCode='" + matCode.Replace("'", "''") + "'");
            StringBuilder returnList = new StringBuilder("{");
            if (returnSearch.Length > 0)
            {
                for (int i = 0; i <= returnSearch.Length - 1; i++)
                {
                    returnList.Append("\"found\":\"1\",");
                    returnList.Append("\"materialId\":\"" + returnSearch[i]["MaterialID"] + "\",");
                    returnList.Append("\"materialCode\":\"" + returnSearch[i]["MaterialCode"] + "\",");
                    returnList.Append("\"materialName\":\"" + returnSearch[i]["MaterialName"] + "\",");
                    // The converter takes a row index, so the matched row's position in its table
                    // is looked up with IndexOf.
                    returnList.Append("\"summary\":\"" + POSInventoryStockCardModule.StockCardModule.ConvertMaterialAmountInStockCountToStockCountUnit(dtStockCountData, returnSearch[i].Table.Rows.IndexOf(returnSearch[i]), "Summary") + "\",");
                    // unitSmallAmount is the raw Summary column, with no unit conversion.
                    returnList.Append("\"unitSmallAmount\":\"" + returnSearch[i]["Summary"] + "\",");
                    returnList.Append("\"countUnitName\":\"" + returnSearch[i]["StockCountUnitName"] + "\",");
                    returnList.Append("\"countUnit\":\"" + returnSearch[i]["UnitLargeID"] + "\"");
                }
            }
            else
            {
                returnList.Append("\"found\":\"0\"");
            }
            returnList.Append("}");
            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write(returnList.ToString());
        }
    }

    /// <summary>
    /// Cancels a daily count document, created with type 24 as elsewhere in this page. It answers
    /// cancel "1" on success and an empty object otherwise.
    /// </summary>
    protected void CancelDocument()
    {
        int invId = int.Parse(Request.Params.Get("invId"));
        int StaffID = int.Parse(Request.Params.Get("StaffID"));
        int documentId = int.Parse(Request.Params.Get("documentId"));
        InventoryStockCount.CancelDocument cancelDoc = new InventoryStockCount.CancelDocument(documentId, invId, 24, StaffID);
        StringBuilder returnString = new StringBuilder();
        returnString.Append("{");
        if (cancelDoc.CancelStockCountDocument(dbUtil, conn))
        {
            returnString.Append("\"cancel\":\"1\", \"msg\":\"ยกเลิกการนับสต๊อกเรียบร้อย...\"");
        }
        returnString.Append("}");
        Response.Clear();
        Response.ContentType = "application/json";
        Response.Write(returnString.ToString());
    }

    /// <summary>
    /// Must run before GetDailyStockData, which passes this table to the data query.
    /// </summary>
    protected void GetDailyStockCountColumn()
    {
        dtStockCountColumn = StockCardModule.StockCountColumn(dbUtil, conn);
    }

    /// <summary>
    /// Reads invId from the request itself. It caches the result in Session["DailyStockCountData"],
    /// which later findMaterial requests depend on.
    /// </summary>
    protected void GetDailyStockData(DateTime operationDate)
    {
        int invId = int.Parse(Request.Params.Get("invId"));

        dtStockCountData = StockCardModule.DailyStockCountViewDetail(dbUtil, conn, dtStockCountColumn, invId, operationDate, 1, 1, 1, 1, "1");
        Session["DailyStockCountData"] = dtStockCountData;
    }
    #region utility function

    /// <summary>
    /// Renders grid JSON straight from dtStockCountData for a day with no saved document. Each
    /// count is prefilled with its summary, differences are left blank, and documentStatus and
    /// documentId are 0. It answers found true with rows, or found false with no rows array.
    /// </summary>
    protected void GenerateXMLData()
    {
        StringBuilder returnXML = new StringBuilder();
        returnXML.Append("{");
        returnXML.Append("\"page\":\"1\",\"total\":\"\",\"records\":\"\",");
        if (dtStockCountData.Rows.Count > 0)
        {
            returnXML.Append("\"rows\":[");
            for (int i = 0; i <= dtStockCountData.Rows.Count - 1; i++)
            {
                Decimal UnitSmallAmount = Convert.ToDecimal(dtStockCountData.Rows[i]["Summary"]);
                // The converted summary fills the summary, mcountremain and mcountamount cells, so
                // the count starts equal to the stock on hand.
                decimal summaryInCountUnit = POSInventoryStockCardModule.StockCardModule.ConvertMaterialAmountInStockCountToStockCountUnit(dtStockCountData, i, "Summary");
                string Summary = summaryInCountUnit.ToString(formatClass.MaterialQtyFormat, culture);
                returnXML.Append("{");
                returnXML.Append("\"id\":\"" + (i + 1) + "\",");
                // Double quotes, single quotes and tabs are removed so that a value cannot end the
                // hand-built JSON string early.
                returnXML.Append("\"mcode\": \"" + dtStockCountData.Rows[i]["MaterialCode"].ToString().Replace("\"", String.Empty).Replace("'", String.Empty).Replace("\t", string.Empty).Trim() + "\",");
                returnXML.Append("\"mname\":\"" + dtStockCountData.Rows[i]["MaterialName"].ToString().Replace("\"", String.Empty).Replace("'", String.Empty).Replace("\t", string.Empty).Trim() + "\",");
                returnXML.Append("\"summary\":\"" + summaryInCountUnit.ToString(formatClass.MaterialQtyFormat, culture) + "\",");
                returnXML.Append("\"unitSmallAmount\":\"" + UnitSmallAmount.ToString(formatClass.MaterialQtyFormat, culture) + "\",");//Summary on unitsmall
                returnXML.Append("\"mcountremain\":\"" + Summary + "\",");
                returnXML.Append("\"mcountamount\":\"" + Summary + "\",");
                returnXML.Append("\"mdiffdisplay\":\"\",");
                returnXML.Append("\"mdiff\":\"\",");
                returnXML.Append("\"munit\":\"" + dtStockCountData.Rows[i]["StockCountUnitName"].ToString().Replace("\"", String.Empty).Replace("'", String.Empty).Replace("\t", string.Empty).Trim() + "\",");
                returnXML.Append("\"mcostperunit\":\"\",");
                returnXML.Append("\"mtotalcost\":\"\",");
                returnXML.Append("\"mid\":\"" + dtStockCountData.Rows[i]["MaterialID"].ToString() + "\",");
                returnXML.Append("\"munitlargeid\":\"" + dtStockCountData.Rows[i]["UnitLargeID"].ToString() + "\",");
                returnXML.Append("\"countunitid\":\"" + dtStockCountData.Rows[i]["UnitSmallID"].ToString() + "\",");
                returnXML.Append("\"documentStatus\":\"0\",\"documentId\": 0");
                returnXML.Append("}");
                // Commas go between row objects only, never after the last one.
                if (i < dtStockCountData.Rows.Count - 1)
                {
                    returnXML.Append(",");
                }
            }
            returnXML.Append("],\"remark\":\"\", \"found\":true");
        }
        else
        {
            returnXML.Append("\"found\":false");
        }
        // These fields are appended in both branches, so the object is always closed the same way.
        returnXML.Append(",\"documentStatus\":0,\"documentId\":0}");
        Response.Clear();
        Response.ContentType = "application/json";
        Response.Write(returnXML.ToString());
    }


    /// <summary>
    /// Renders the grid JSON for a saved document's lines. A MaterialAmount of -1 or less means not
    /// counted: the count and difference cells are blank and UnitSmallAmount is set to 0. Otherwise
    /// a positive difference of 2 displays as "+2" and a negative one as
    /// "&lt;span&gt;-2&lt;/span&gt;", both in MaterialQtyFormat.
    /// </summary>
    protected void GenerateXMLData(List<Material> materialList,
        string remark, int documentId, int documentStatus)
    {
        StringBuilder returnXML = new StringBuilder();
        returnXML.Append("{");
        returnXML.Append("\"page\":1,\"total\":0,\"records\":0,");
        returnXML.Append("\"rows\":[");
        if (materialList.Count > 0)
        {
            for (int k = 0; k < materialList.Count; k++)
            {
                decimal diffAmount = materialList[k].DiffAmount;
                string diffAmountFormat = diffAmount.ToString(formatClass.MaterialQtyFormat, culture);
                decimal countAmount = materialList[k].MaterialAmount;
                string countAmountFormat = countAmount.ToString(formatClass.MaterialQtyFormat, culture);
                if (materialList[k].MaterialAmount <= -1)
                {
                    countAmountFormat = "";
                    diffAmountFormat = "";
                    // This changes the Material object in the caller's list, not a copy.
                    materialList[k].UnitSmallAmount = 0;
                }
                else if (materialList[k].DiffAmount > 0)
                {
                    diffAmountFormat = "+" + materialList[k].DiffAmount.ToString(formatClass.MaterialQtyFormat, culture);
                }
                else if (materialList[k].DiffAmount < 0)
                {
                    diffAmountFormat = "<span>" + materialList[k].DiffAmount.ToString(formatClass.MaterialQtyFormat, culture) + "</span>";
                }
                returnXML.Append("{");
                returnXML.Append("\"id\":" + (k + 1) + ",");
                returnXML.Append("\"mcode\": \"" + materialList[k].MaterialCode.Replace("\"", String.Empty).Replace("'", String.Empty).Replace("\t", string.Empty).Trim() + "\",");
                returnXML.Append("\"mname\":\"" + materialList[k].MaterialName.Replace("\"", String.Empty).Replace("'", String.Empty).Replace("\t", string.Empty).Trim() + "\",");
                returnXML.Append("\"summary\":\"" + materialList[k].MaterialCurrAmount.ToString(formatClass.MaterialQtyFormat, culture) + "\",");
                returnXML.Append("\"unitSmallAmount\":\"" + materialList[k].UnitSmallAmount.ToString(formatClass.MaterialQtyFormat, culture) + "\",");//Summary on unitsmall
                returnXML.Append("\"mcountremain\":\"" + materialList[k].MaterialCurrAmount.ToString(formatClass.MaterialQtyFormat, culture) + "\",");
                returnXML.Append("\"mcountamount\":\"" + countAmountFormat + "\",");
                returnXML.Append("\"mdiffdisplay\":\"" + diffAmountFormat + "\",");
                // mdiff always carries the formatted difference, even when mdiffdisplay has been
                // blanked for an uncounted line.
                returnXML.Append("\"mdiff\":\"" + materialList[k].DiffAmount.ToString(formatClass.MaterialQtyFormat, culture) + "\",");
                returnXML.Append("\"munit\":\"" + materialList[k].MaterialUnitName.Replace("\"", String.Empty).Replace("'", String.Empty).Replace("\t", string.Empty).Trim() + "\",");
                returnXML.Append("\"mcostperunit\":\"\",");
                returnXML.Append("\"mtotalcost\":\"\",");
                returnXML.Append("\"mid\":\"" + materialList[k].MaterialId.ToString() + "\",");
                returnXML.Append("\"munitlargeid\":\"" + materialList[k].MaterialUnitLargeId.ToString() + "\",");
                returnXML.Append("\"countunitid\":\"" + materialList[k].MaterialUnitSmallId.ToString() + "\",");
                returnXML.Append("\"documentStatus\":" + materialList[k].DocumentStatus + ", ");
                returnXML.Append("\"documentId\":" + materialList[k].DocumentId);
                returnXML.Append("}");
                if (k < materialList.Count - 1)
                {
                    returnXML.Append(",");
                }
            }
        }
        // The rows array is always written, empty when the list is empty, and found is always true
        // in this overload.
        returnXML.Append("],");
        // A null remark becomes empty; newlines are stripped here as well as quotes and tabs.
        if (remark == null) remark = "";
        returnXML.Append("\"remark\":\"" + remark.Replace("\"", String.Empty).Replace("'", String.Empty).Replace("\t", string.Empty).Replace("\n", string.Empty).Trim() + "\", \"found\":true"
            + ",\"documentStatus\":" + documentStatus + ",\"documentId\":" + documentId);
        returnXML.Append("}");
        Response.Clear();
        Response.ContentType = "application/json";
        Response.Write(returnXML.ToString());
    }

    /// <summary>
    /// Renders the history list, one row per document. Status 1, 2 and 99 are copied as text. Any
    /// other value keeps the status of the previous row, or empty for the first row, because status
    /// is declared outside the loop.
    /// </summary>
    protected void GenerateHistoryXMLData(List<StockCountHistory> stockCountHistoryList)
    {
        StringBuilder returnXML = new StringBuilder();
        returnXML.Append("{");
        returnXML.Append("\"page\":\"1\",\"total\":\"1\",\"records\":\"\",");

        if (stockCountHistoryList.Count >= 0)
        {
            returnXML.Append("\"rows\":[");

            string status = "";
            for (int r = 0; r <= stockCountHistoryList.Count - 1; r++)
            {
                string approveDate;
                if (stockCountHistoryList[r].DocumentStatus.ToString() == "1") status = "1";
                else if (stockCountHistoryList[r].DocumentStatus.ToString() == "2") status = "2";
                else if (stockCountHistoryList[r].DocumentStatus.ToString() == "99") status = "99";

                // An ApproveDate of DateTime.MinValue means the document has no approval and is
                // shown as "-".
                if (stockCountHistoryList[r].ApproveDate > DateTime.MinValue)
                    approveDate = stockCountHistoryList[r].ApproveDate.ToString(formatClass.FullDateTimeFormat, culture);
                else
                    approveDate = "-";

                returnXML.Append("{");
                returnXML.Append("\"id\" : \"" + (r + 1).ToString() + "\",");
                returnXML.Append("\"countdate\": \"" + stockCountHistoryList[r].DocumentDate.ToString(formatClass.FullDateFormat, culture) + "\",");
                returnXML.Append("\"updateDate\": \"" + approveDate + "\",");
                // Code, first and last name are joined with spaces; Trim only removes outer
                // spaces, so a code "S1", first name "A" and blank last name give "S1 A".
                returnXML.Append("\"staffname\":\"" + (stockCountHistoryList[r].StaffCode + " "
                        + stockCountHistoryList[r].StaffFirstName + " " + stockCountHistoryList[r].StaffLastName).Replace("\"", String.Empty).Replace("'", String.Empty).Replace("\t", string.Empty).Trim() + "\",");

                returnXML.Append("\"approveStaffName\":\"" + (stockCountHistoryList[r].ApproveStaffCode + " "
                        + stockCountHistoryList[r].ApproveStaffFirstName + " " + stockCountHistoryList[r].ApproveStaffLastName).Replace("\"", String.Empty).Replace("'", String.Empty).Replace("\t", string.Empty).Trim() + "\",");

                returnXML.Append("\"status\":\"" + status + "\",");
                returnXML.Append("\"documentId\":\"" + stockCountHistoryList[r].DocumentId.ToString() + "\",");

                returnXML.Append("\"inv\":\"" + stockCountHistoryList[r].ShopId.ToString() + "\",");

                returnXML.Append("\"documentStatus\":\"" + status + "\",");
                // This hidden date uses ToShortDateString, so it follows the thread culture rather
                // than formatClass.
                returnXML.Append("\"stock_date_hide\":\"" + stockCountHistoryList[r].DocumentDate.ToShortDateString() + "\",");
                returnXML.Append("\"remark\":\"" + stockCountHistoryList[r].Remark.Replace("\"", String.Empty).Replace("'", String.Empty).Replace("\t", string.Empty).Replace("\n", string.Empty).Trim() + "\"");

                returnXML.Append("}");
                if (r < stockCountHistoryList.Count - 1)
                {
                    returnXML.Append(",");
                }
            }
            returnXML.Append("]");
        }

        returnXML.Append("}");
        Response.Clear();
        Response.ContentType = "application/json";
        Response.Write(returnXML.ToString());
    }

    #endregion
}
