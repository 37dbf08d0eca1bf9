/*
 * Integration tests that drive the daily stock count page over HTTP and compare its exact JSON
 * answers. The constructor restores the database by piping db/pos.sql into the mysql command-line
 * client, and xUnit builds a new instance for each test, so each test starts from the same seed
 * data. Call adds the language, inventory and staff to every request. Load opens or reuses today's
 * document and returns its id, which the other actions then take. Some tests change the database
 * through Sql between calls to reach states such as an old month, a refused insert or a later
 * count.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

// Each test reloads db/pos.sql and calls the page of the site that start.sh serves.
public class DailyStockDataXMLTests
{
    /// <summary>
    /// Every request goes to this page, and the action is chosen by the query string that Call
    /// appends.
    /// </summary>
    const string Page = "http://127.0.0.1:8080/Inventory/DataXML/DailyStockDataXML.aspx";
    readonly HttpClient client = new HttpClient();
    /// <summary>
    /// Call reads this field on every request, so a test can switch staff partway through, as the
    /// history test does before approving.
    /// </summary>
    string staffId = "1";

    public DailyStockDataXMLTests()
    {
        // The script path is resolved from the test output directory, four levels up.
        Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../db/pos.sql")));
    }

    static void Sql(string sql)
    {
        // Credentials and database name are passed on the command line, and the SQL arrives
        // through standard input.
        ProcessStartInfo start = new ProcessStartInfo("mysql", "-u pos -ppos -h 127.0.0.1 pos")
        { RedirectStandardInput = true, UseShellExecute = false };
        using (Process mysql = Process.Start(start))
        {
            mysql.StandardInput.Write(sql);
            // Closing standard input marks the end of the script; without it mysql keeps waiting
            // and WaitForExit never returns.
            mysql.StandardInput.Close();
            mysql.WaitForExit();
            // A nonzero exit code from a failing statement fails the test at this point rather
            // than later.
            Assert.Equal(0, mysql.ExitCode);
        }
    }

    string Call(string query)
    {
        // Blocks on the result; langId=2 and invId=1 are fixed for every call.
        return client.GetStringAsync(Page + "?langId=2&invId=1&StaffID=" + staffId + "&" + query).Result;
    }

    int Load()
    {
        string json = Call("action=load");
        // A usable document answers with status 1 directly followed by its id.
        Assert.Contains("\"documentStatus\":1,\"documentId\":", json);
        return DocumentId(json);
    }

    static int DocumentId(string json)
    {
        // The id must be the last key of the JSON object; otherwise the group is empty and
        // int.Parse throws.
        return int.Parse(Regex.Match(json, "\"documentId\":(\\d+)}$").Groups[1].Value);
    }

    [Fact]
    public void GetCountDate_IsTodayInTheLanguagesDateFormat()
    {
        // For langId=2 the page is expected to format the date as "dd MMMM yyyy" in US English.
        Assert.Equal("{\"countDate\":\"" + DateTime.Now.ToString("dd MMMM yyyy", new CultureInfo("en-US")) + "\"}", Call("action=getCountDate"));
    }

    [Fact]
    public void Load_CreatesTodaysDocumentFromStock_ThenReusesIt()
    {
        string json = Call("action=load");
        Assert.Contains("\"mcode\": \"M001\",\"mname\":\"Coffee beans\",\"summary\":\"3.50\"", json);
        Assert.Contains("\"mcode\": \"M002\",\"mname\":\"Milk\",\"summary\":\"4.50\"", json);
        // An uncounted material has an empty count and a small-unit amount of 0.00.
        Assert.Contains("\"mcode\": \"M003\",\"mname\":\"Paper cup\",\"summary\":\"8.00\",\"unitSmallAmount\":\"0.00\",\"mcountremain\":\"8.00\",\"mcountamount\":\"\"", json);
        int documentId = DocumentId(json);
        // A second load must return the same document rather than create another.
        Assert.Equal(documentId, Load());
    }

    [Fact]
    public void Load_OnTheWeeklyCountDay_AnswersWeeklyCount()
    {
        // MySQL's DAYOFWEEK starts at 1, so subtracting 1 sets the count day to the operation
        // date's weekday.
        Sql("UPDATE inventory SET WeeklyCountDay=DAYOFWEEK(OperationDate)-1;");
        Assert.Equal("{\"weeklyCount\":1}", Call("action=load"));
    }

    [Fact]
    public void Load_WhenThisMonthIsNotCarriedForward_Refuses()
    {
        // Moving the type-10 documents back a month makes the page answer approve 99 on load.
        Sql("UPDATE document SET DocumentDate=DocumentDate - INTERVAL 1 MONTH WHERE DocumentTypeID=10;");
        Assert.StartsWith("{\"approve\":\"99\"", Call("action=load"));
    }

    [Fact]
    public void Load_WhenTheNewDocumentCannotBeSaved_AnswersTheSaveError()
    {
        // SIGNAL makes every insert into document fail, so the page cannot create today's
        // document.
        Sql("CREATE TRIGGER refuse_document BEFORE INSERT ON document FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT='refused';");
        Assert.StartsWith("{\"save\":\"0\"", Call("action=load"));
    }

    [Fact]
    public void UpdateStockCount_StoresTheCountAndAnswersTheDifference()
    {
        int documentId = Load();
        // A count of 4 against a summary of 3.5 gives +0.50, shown with a plus sign.
        Assert.Equal("{\"update_status\":1,\"countAmount\":\"4.00\", \"diffAmount\":\"+0.50\"}",
            Call("action=updateStockCount&documentId=" + documentId + "&materialId=1&summaryAmount=3.5&countAmount=4&unitLargeId=2"));
        // A count of -2 is stored as 0.00, and the resulting -4.50 comes wrapped in a span.
        Assert.Equal("{\"update_status\":1,\"countAmount\":\"0.00\", \"diffAmount\":\"<span>-4.50</span>\"}",
            Call("action=updateStockCount&documentId=" + documentId + "&materialId=2&summaryAmount=4.5&countAmount=-2&unitLargeId=4"));
        string json = Call("action=load");
        Assert.Contains("\"mcountamount\":\"4.00\",\"mdiffdisplay\":\"+0.50\"", json);
        Assert.Contains("\"mcountamount\":\"0.00\",\"mdiffdisplay\":\"<span>-4.50</span>\"", json);
    }

    [Fact]
    public void DocumentNotOpen_RefusesUpdateAndApprove()
    {
        int documentId = Load();
        Call("action=cancelDocument&documentId=" + documentId);
        Assert.Equal("{\"update_status\":0}",
            Call("action=updateStockCount&documentId=" + documentId + "&materialId=1&summaryAmount=3.5&countAmount=4&unitLargeId=2"));
        // After a cancel, both the update and the approve answer 0.
        Assert.StartsWith("{\"approve\":\"0\"", Call("action=approve&documentId=" + documentId));
    }

    [Fact]
    public void Save_StoresTheRemark()
    {
        int documentId = Load();
        // %20 decodes to a space, so the stored remark reads "first count".
        Assert.Equal("{\"save\":\"1\", \"documentId\":\"" + documentId + "\", \"shopId\":\"1\"}", Call("action=save&documentId=" + documentId + "&remark=first%20count"));
        Assert.Contains("\"remark\":\"first count\"", Call("action=load"));
    }

    [Fact]
    public void Approve_AdjustsTheStockToTheCounts()
    {
        string json = Call("action=load&autoCount=1");
        // autoCount=1 fills the uncounted Paper cup with its summary, 8.00.
        Assert.Contains("\"summary\":\"8.00\",\"unitSmallAmount\":\"400.00\",\"mcountremain\":\"8.00\",\"mcountamount\":\"8.00\"", json);
        int documentId = DocumentId(json);
        Call("action=updateStockCount&documentId=" + documentId + "&materialId=1&summaryAmount=3.5&countAmount=4&unitLargeId=2");
        Call("action=updateStockCount&documentId=" + documentId + "&materialId=2&summaryAmount=4.5&countAmount=4&unitLargeId=4");
        // The counts give +0.5 for Coffee beans and -0.5 for Milk.
        Assert.StartsWith("{\"approve\":\"1\"", Call("action=approve&documentId=" + documentId));

        // Moving the operation date and the type-10 documents forward a day makes the next load
        // create a new document whose summaries show the approved counts.
        Sql("UPDATE inventory SET OperationDate=CURDATE() + INTERVAL 1 DAY; UPDATE document SET DocumentDate=CURDATE() + INTERVAL 1 DAY WHERE DocumentTypeID=10;");
        json = Call("action=load");
        Assert.Contains("\"mname\":\"Coffee beans\",\"summary\":\"4.00\"", json);
        Assert.Contains("\"mname\":\"Milk\",\"summary\":\"4.00\"", json);
        Assert.Contains("\"mname\":\"Paper cup\",\"summary\":\"8.00\"", json);
    }

    [Fact]
    public void Approve_WhenALaterCountExists_Refuses()
    {
        int documentId = Load();
        // A type-24 document dated tomorrow makes approving today's document answer -1.
        Sql("INSERT INTO document (InventoryID, DocumentTypeID, DocumentDate, DocumentStatus) VALUES (1, 24, CURDATE() + INTERVAL 1 DAY, 1);");
        Assert.StartsWith("{\"approve\":\"-1\"", Call("action=approve&documentId=" + documentId));
    }

    [Fact]
    public void History_ListsTheRangesDocumentsWithMakersAndApprovers()
    {
        // The first document is cancelled so that the history holds one row with status 99 and one
        // row with status 2.
        Call("action=cancelDocument&documentId=" + Load());
        int documentId = Load();
        // Approving as staff 2 makes the approver's name differ from the maker's.
        staffId = "2";
        Call("action=approve&documentId=" + documentId + "&remark=checked");
        DateTime today = DateTime.Today, yesterday = today.AddDays(-1);
        string range = "&dateFrom=" + today.Day + "&monthFrom=" + today.Month + "&yearFrom=" + today.Year;
        string json = Call("action=history" + range + "&dateTo=" + today.Day + "&monthTo=" + today.Month + "&yearTo=" + today.Year);
        Assert.Contains("\"staffname\":\"S001 Somchai Jaidee\",\"approveStaffName\":\"\",\"status\":\"99\"", json);
        Assert.Contains("\"staffname\":\"S001 Somchai Jaidee\",\"approveStaffName\":\"S002 Suda Rakdee\",\"status\":\"2\",\"documentId\":\"" + documentId + "\"", json);
        Assert.EndsWith("\"remark\":\"checked\"}]}", json);
        // A range that ends yesterday yields no rows.
        Assert.Contains("\"rows\":[]", Call("action=history&dateFrom=1&monthFrom=1&yearFrom=2000&dateTo=" + yesterday.Day + "&monthTo=" + yesterday.Month + "&yearTo=" + yesterday.Year));
    }

    [Fact]
    public void HistoryDetail_ShowsOnlyTheCountedRowsOfAnApprovedDocument()
    {
        int documentId = Load();
        Call("action=updateStockCount&documentId=" + documentId + "&materialId=1&summaryAmount=3.5&countAmount=4&unitLargeId=2");
        // While the document is open (status 1), the uncounted M002 is still listed.
        Assert.Contains("\"mcode\": \"M002\"", Call("action=historyDetail&documentId=" + documentId + "&documentStatus=1"));
        Call("action=approve&documentId=" + documentId + "&remark=checked");
        // With status 2 only counted lines appear, so M001 is shown and M002 is not.
        string json = Call("action=historyDetail&documentId=" + documentId + "&documentStatus=2");
        Assert.Contains("\"mcode\": \"M001\"", json);
        Assert.DoesNotContain("\"mcode\": \"M002\"", json);
        Assert.Contains("\"remark\":\"checked\"", json);
    }

    [Fact]
    public void CancelDocument_CancelsAnOpenDocument_ThenLoadStartsANewOne()
    {
        int documentId = Load();
        Assert.Equal("{\"cancel\":\"1\", \"msg\":\"ยกเลิกการนับสต๊อกเรียบร้อย...\"}", Call("action=cancelDocument&documentId=" + documentId));
        // Cancelling a document that is no longer open answers an empty object.
        Assert.Equal("{}", Call("action=cancelDocument&documentId=" + documentId));
        Assert.NotEqual(documentId, Load());
    }

    [Fact]
    public void FindMaterial_AfterLoad_FindsByCode()
    {
        Load();
        // Summary 4.5 times 12 gives the small-unit amount 54.0000.
        Assert.Equal("{\"found\":\"1\",\"materialId\":\"2\",\"materialCode\":\"M002\",\"materialName\":\"Milk\",\"summary\":\"4.5\",\"unitSmallAmount\":\"54.0000\",\"countUnitName\":\"case\",\"countUnit\":\"4\"}",
            Call("action=findMaterial&matCode=M002"));
        // An unknown code answers found 0.
        Assert.Equal("{\"found\":\"0\"}", Call("action=findMaterial&matCode=X999"));
    }
}
