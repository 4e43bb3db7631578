// GetNews's jobs tried through the running site (start.sh) as a user reaches them, each test with rows of its own.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GetNews.Tests
{
    /// <summary>
    /// Tests run one at a time, as set for the assembly, because they share the running site, its
    /// databases and the one index page file on disk; xUnit makes a new instance per test, so each
    /// test's marker is a fresh GUID that keeps its rows and assertions apart from rows other tests
    /// or earlier runs left.
    /// </summary>
    public class SiteTests
    {
        /// <summary>
        /// All three reach the same local server as sa with an empty password; only the catalog
        /// differs.
        /// </summary>
        const string NewsDB = "server=127.0.0.1;uid=sa;database=NewsDB;pwd=;";
        const string Amlspotter = "server=127.0.0.1;uid=sa;pwd=;database=Amlspotter";
        const string Namecheck = "server=127.0.0.1;uid=sa;pwd=;database=Namecheck";
        static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/"), Timeout = TimeSpan.FromMinutes(3) };
        readonly string marker = Guid.NewGuid().ToString("N");

        static object Sql(string connectionString, string sql, params object[] values)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                var command = new SqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The new number is one more than the table's maximum, or 1 on an empty table, worked out
        /// inside the same statement.
        /// </summary>
        static void AddNews(string link, string title) =>
            Sql(NewsDB, "INSERT INTO TNews (number, link, title) SELECT COALESCE(MAX(number), 0) + 1, @p0, @p1 FROM TNews", link, title);

        static string Get(string page) => Http.GetStringAsync(page).Result;

        static string Search(string page, string text)
        {
            // A Web Forms postback needs the hidden __ fields of a fresh GET; with them, TextBox1
            // filled and Button1 carrying its caption, the page treats the POST as a click on the
            // button.
            var fields = Regex.Matches(Get(page), "<input type=\"hidden\" name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            fields["TextBox1"] = text;
            fields["Button1"] = "查詢";
            var response = Http.PostAsync(page, new FormUrlEncodedContent(fields)).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        static string Soap(string operation, string arguments)
        {
            // A SOAP 1.1 envelope in the tempuri.org namespace, with SOAPAction naming the
            // operation; the body is returned whatever the status, so a fault can be checked as
            // text.
            var request = new HttpRequestMessage(HttpMethod.Post, "News.svc")
            {
                Content = new StringContent("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><" + operation
                    + " xmlns=\"http://tempuri.org/\">" + arguments + "</" + operation + "></s:Body></s:Envelope>", Encoding.UTF8, "text/xml")
            };
            request.Headers.Add("SOAPAction", "\"http://tempuri.org/News/" + operation + "\"");
            return Http.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
        }

        static int CheckUsage(DateTime begin, DateTime end, int applicationID)
        {
            var response = Soap("CheckUsage", "<key>key</key><BeginDate>" + begin.ToString("s") + "</BeginDate><EndDate>" + end.ToString("s")
                + "</EndDate><applicationID>" + applicationID + "</applicationID>");
            // The pattern allows a minus sign because CheckUsage reports failure as -1.
            return int.Parse(Regex.Match(response, "<CheckUsageResult>(-?\\d+)<").Groups[1].Value);
        }

        /// <summary>
        /// Counts rows whose link contains the text anywhere, so a path fragment or marker is
        /// enough.
        /// </summary>
        static int Stored(string link) => Convert.ToInt32(Sql(NewsDB, "SELECT COUNT(*) FROM TNews WHERE link LIKE @p0", "%" + link + "%"));

        static string WriteIndexPage(params string[] items)
        {
            // Climbs from the test binaries to the folder holding GetNews.slnx; if none is found,
            // GetDirectoryName ends at null and Path.Combine throws.
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "GetNews.slnx")))
                folder = Path.GetDirectoryName(folder);
            var page = Path.Combine(folder, ".run", "site", "Chinatimes", "rtnnews", "rtnnews-index", "0,3555,alllistExtend,00.html");
            File.WriteAllText(page, "<ul>\n" + string.Concat(items.Select(item => "<li>" + item + "</li>\n")) + "</ul>\n");
            return page;
        }

        [Fact]
        public void TodaysNewsListsStoresAndShowsTheFetchedItemsNewestFirst()
        {
            var titles = new[] { "颱風 " + marker, "股市 " + marker, "職棒 " + marker };
            // Each item follows the markup getnews parses: an unquoted href, then target=, then
            // the title inside a font tag before </a>.
            WriteIndexPage(titles.Select((title, i) => "<a href=/Chinatimes/" + marker + "/" + i + ".htm target=_blank><font color=#000000>" + title + "</font></a>").ToArray());

            var page = Get("WebForm1.aspx");

            var grid = page.Substring(page.IndexOf("id=\"DataGrid1\""));
            for (int i = 0; i < titles.Length; i++)
            {
                // The expected link cell is what ShowArow gives for an empty search text: an empty
                // red font, then the whole title.
                Assert.Contains("<td><a href=\"http://news.chinatimes.com/Chinatimes/" + marker + "/" + i + ".htm\" target=_blank><font color=red></font>中時電子報："
                    + titles[i] + "</a></td><td>中時電子報：" + titles[i] + "</td>", page);
                Assert.Contains("<td>http://news.chinatimes.com/Chinatimes/" + marker + "/" + i + ".htm</td><td>中時電子報：" + titles[i] + "</td>", grid);
            }
            // Items fetched later must come first in the grid: 2, then 1, then 0.
            Assert.True(grid.IndexOf(titles[2]) < grid.IndexOf(titles[1]) && grid.IndexOf(titles[1]) < grid.IndexOf(titles[0]));
            Assert.Equal(3, Stored("/Chinatimes/" + marker + "/"));
        }

        [Fact]
        public void TodaysNewsStoresNoItemTwiceAndStillShowsTheStoredNewsWithoutAnIndexPage()
        {
            var page = WriteIndexPage("<a href=/Chinatimes/" + marker + ".htm target=_blank><font color=#000000>單則 " + marker + "</font></a>");
            // Loading the page three times must still leave one stored row for the link.
            Get("WebForm1.aspx");
            Get("WebForm1.aspx");
            Assert.Contains("單則 " + marker + "</a>", Get("WebForm1.aspx"));
            Assert.Equal(1, Stored("/Chinatimes/" + marker + ".htm"));

            // With the index page gone the page must still greet the user and list the row stored
            // earlier.
            File.Delete(page);
            var shown = Get("WebForm1.aspx");

            Assert.Contains("您好！歡迎參觀今日新聞(新聞來源：中時電子報)", shown);
            Assert.Contains("<td>中時電子報：單則 " + marker + "</td>", shown);
            Assert.Equal(1, Stored("/Chinatimes/" + marker + ".htm"));
        }

        [Fact]
        public void TitleSearchListsTheRowsWhoseTitleHoldsTheText()
        {
            AddNews("http://news.example/a" + marker, "股市 " + marker + " 上漲");
            AddNews("http://news.example/b" + marker, marker + " 下跌");
            // This row holds only the first eight characters of the marker, so a search for the
            // whole marker must not list it.
            AddNews("http://news.example/c" + marker, "無關 " + marker.Substring(0, 8));

            var page = Search("WebForm2.aspx", marker);

            Assert.Contains("股市 " + marker + " 上漲", page);
            Assert.Contains(marker + " 下跌", page);
            Assert.DoesNotContain("無關 ", page);
        }

        [Fact]
        public void AllNewsListsEveryRow()
        {
            AddNews("http://news.example/all" + marker, "全部 " + marker);

            var page = Get("WebForm3.aspx");

            Assert.Contains("http://news.example/all" + marker, page);
            Assert.Contains("全部 " + marker, page);
        }

        [Fact]
        public void KeywordSearchLinksTheMatchingRowsWithTheKeywordInRed()
        {
            AddNews("http://news.example/k" + marker, "前文" + marker + "後文");
            AddNews("http://news.example/o" + marker, "其他 " + marker.Substring(0, 8));

            var page = Search("WebForm4.aspx", marker);

            Assert.Contains("<td>新聞連結</td><td>新聞標題</td>", page);
            Assert.Contains("<a href=\"http://news.example/k" + marker + "\" target=_blank>前文<font color=red>" + marker + "</font>後文</a>", page);
            Assert.DoesNotContain("http://news.example/o" + marker, page);
            // The marker is lower-case hex, so an upper-case search still matches and the red part
            // keeps the stored case.
            Assert.Contains("前文<font color=red>" + marker + "</font>後文</a>", Search("WebForm4.aspx", marker.ToUpper()));
        }

        [Fact]
        public void CheckUsageCountsTheRowsBetweenTwoDatesInTheApplicationsDatabase()
        {
            // A random day far ahead keeps these rows away from real data and other runs; the
            // window from the day before to four days after is emptied in both databases first.
            var day = new DateTime(2100, 1, 1).AddDays(new Random().Next(100000));
            foreach (var database in new[] { Amlspotter, Namecheck })
                Sql(database, "DELETE FROM NewsUsage WHERE DteUsed >= @p0 AND DteUsed < @p1", day.AddDays(-1), day.AddDays(4));
            // Rows sit one minute either side of the range's edges, and one row below has another
            // Cle, so the expected counts fix which rows CheckUsage counts.
            foreach (var used in new[] { day.AddMinutes(-1), day, day.AddDays(3).AddMinutes(-1), day.AddDays(3) })
                Sql(Amlspotter, "INSERT INTO NewsUsage (Cle, Code, DteUsed) VALUES ('KEY', 'N', @p0)", used);
            Sql(Namecheck, "INSERT INTO NewsUsage (Cle, Code, DteUsed) VALUES ('KEY', 'N', @p0)", day.AddDays(1));
            Sql(Amlspotter, "INSERT INTO NewsUsage (Cle, Code, DteUsed) VALUES ('OTHER', 'N', @p0)", day);

            // applicationID 1 reads the Amlspotter rows and 2 the Namecheck one, whose only row at
            // day+1 lies inside the range.
            Assert.Equal(2, CheckUsage(day, day.AddDays(2), 1));
            Assert.Equal(1, CheckUsage(day, day.AddDays(2), 2));
        }

        [Fact]
        public void CheckUsageGivesMinusOneWhenTheDatabaseFails()
        {
            // DateTime.MinValue as the begin date makes the database call fail, which CheckUsage
            // must turn into -1 rather than a fault.
            Assert.Equal(-1, CheckUsage(DateTime.MinValue, new DateTime(2000, 1, 1), 1));
        }

        [Fact]
        public void GetNewsRefusesAKeyThatIsNotLicensed()
        {
            // The marker is a fresh GUID, so no license can hold it as a key.
            var response = Soap("GetNews", "<searchText>news</searchText><key>" + marker + "</key><applicationID>1</applicationID>");

            Assert.Contains("<faultstring xml:lang=\"\">Key Not Authorized</faultstring>", response);
            Assert.DoesNotContain("GetNewsResult", response);
        }

        [Fact]
        public void OpenRsRaisesTheDatabaseErrorOfSqlThatFails()
        {
            // Functions is internal, so it is reached through reflection on the assembly that
            // holds News.
            var openRs = typeof(News).Assembly.GetType("GetNews.Functions").GetMethod("OpenRs");

            // Reflection needs all four arguments, optional ones included; the null page makes
            // OpenRs raise, and Invoke wraps that exception in TargetInvocationException.
            var error = Assert.Throws<TargetInvocationException>(() => openRs.Invoke(null,
                new object[] { "select * from NoSuchTable" + marker, ADODB.CursorTypeEnum.adOpenKeyset, ADODB.LockTypeEnum.adLockOptimistic, null }));

            Assert.Contains("NoSuchTable" + marker, error.InnerException.Message);
        }

        [Fact]
        public void AddRst2AccessInsertsEachRecordOnceWithItsText()
        {
            var functions = typeof(News).Assembly.GetType("GetNews.Functions");
            // Two records from one union all; the first title carries an apostrophe, doubled
            // inside the SQL literal, to check that AddRst2Access quotes it.
            var rs = functions.GetMethod("OpenRs").Invoke(null, new object[] { "select 'http://news.example/r" + marker + "' as link, 'it''s " + marker
                + "' as title union all select 'http://news.example/s" + marker + "', 'two'", ADODB.CursorTypeEnum.adOpenKeyset, ADODB.LockTypeEnum.adLockOptimistic, null });

            functions.GetMethod("AddRst2Access").Invoke(null, new object[] { rs, System.Configuration.ConfigurationManager.AppSettings["NewsDSN"] });

            Assert.Equal("it's " + marker, Sql(NewsDB, "SELECT title FROM TNews WHERE link = @p0", "http://news.example/r" + marker));
            // A count of 1 shows the second record went in exactly once.
            Assert.Equal(1, Stored("/s" + marker));
        }
    }
}
