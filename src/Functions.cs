/*
 * Helpers for a news web app built on ADODB and ASP.NET Web Forms. They run queries, copy rows
 * into the TNews table, render rows into web tables, and download and parse news pages. OpenRs
 * keeps one connection in NewsDB_conn, opened on first use and reused by every later query.
 * AddDataset2SQL and AddRst2Access instead open their own connection to a DSN the caller passes,
 * and number new rows after the table's current maximum. The nested parser class takes one list
 * item out of page HTML and keeps the rest, so it can be called again for the next item;
 * getpagecode downloads a page and reports failure in NoteMessage rather than throwing.
 */
namespace GetNews
{
	using System;
	using Microsoft.VisualBasic;
	using Microsoft.VisualBasic.CompilerServices;
	
	internal static class Functions
	{
		// Methods
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public static ADODB.Recordset OpenRs(string SQL, ADODB.CursorTypeEnum CursorType = ADODB.CursorTypeEnum.adOpenDynamic, ADODB.LockTypeEnum LockType = ADODB.LockTypeEnum.adLockOptimistic, System.Web.UI.Page WebForm = null)
		{
			// Synchronized makes each call lock on the class, so two requests never open
			// NewsDB_conn or run a query on it at the same time; the lock covers this method only,
			// not other code that uses the field.
			ADODB.Recordset recordset = new ADODB.RecordsetClass();
			// The connection is opened from the NewsDSN app setting on the first call only and is
			// not closed here, so all later calls share it.
			if (NewsDB_conn == null)
			{
				NewsDB_conn = (ADODB.Connection)Interaction.CreateObject("ADODB.Connection", "");
				NewsDB_conn.Open(System.Configuration.ConfigurationManager.AppSettings["NewsDSN"], "", "", -1);
			}
			try
			{
				recordset.Open(SQL, NewsDB_conn, CursorType, LockType, -1);
			}
			catch (Exception exception)
			{
				// SetProjectError loads the caught exception into Err, which is where the page
				// message and Err.Raise below get the database's description.
				ProjectData.SetProjectError(exception);
				if (WebForm != null)
				{
					// With a page, the response gets a fixed message, the database error and the
					// failing SQL, and Response.End stops the rest of the page.
					WebForm.Response.Write("您執行的程式發生不正常資料庫運作，系統已經終止此項運作，請待會再操作一次，若依舊發生錯誤，請將此訊息記錄下來交給系統開發單位!!!");
					WebForm.Response.Write("<BR><font color=red>錯誤訊息:</font>" + Information.Err().Description);
					WebForm.Response.Write("<BR><font color=white>SQL:" + SQL + "</font>");
					WebForm.Response.End();
				}
				else
				{
					// Without a page, the error is thrown again as Err number 9999 with the same
					// description, so the caller gets an exception rather than an unopened
					// recordset.
					Information.Err().Raise(9999, "OpenRs", Information.Err().Description, null, null);
				}
				ProjectData.ClearProjectError();
			}
			return recordset;
		}

		public static void AddDataset2SQL(ref System.Data.DataSet ds, string DSN, ref System.Web.UI.WebControls.Label label)
		{
			// Rows of ds.Tables[0] map to TNews fields by position: field 0 takes a new number and
			// DataSet columns from 1 on fill the fields of the same index, so DataSet column 0 is
			// never read.
			ADODB.Connection connection = new ADODB.ConnectionClass();
			connection.Open(DSN, "", "", -1);
			label.Text = DSN;
			ADODB.Recordset maxRecordset = new ADODB.RecordsetClass();
			maxRecordset.Open("select max(number) as maxnum from TNews", connection, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
			int maxNumber;
			// An empty table, or one whose max is null, gives a base of 1, so the first new row is
			// numbered 2.
			if (!maxRecordset.EOF && !Convert.IsDBNull(maxRecordset.Fields[0].Value))
			{
				maxNumber = Conversions.ToInteger(maxRecordset.Fields[0].Value);
			}
			else
			{
				maxNumber = 1;
			}
			maxRecordset = null;
			for (int rowIndex = 0; rowIndex < ds.Tables[0].Rows.Count; rowIndex++)
			{
				ADODB.Recordset newRecordset = new ADODB.RecordsetClass();
				newRecordset.Open("select * from TNews", connection, ADODB.CursorTypeEnum.adOpenDynamic, ADODB.LockTypeEnum.adLockPessimistic, -1);
				newRecordset.AddNew(Type.Missing, Type.Missing);
				// Numbers come from the row index, not from a count of saved rows: with a maximum
				// of 10 and three rows they get 11, 12 and 13 even if the middle one is skipped,
				// leaving a gap.
				newRecordset.Fields[0].Value = checked(maxNumber + rowIndex + 1);
				bool exists = false;
				for (int columnIndex = 1; columnIndex < ds.Tables[0].Columns.Count; columnIndex++)
				{
					ADODB.Recordset lookupRecordset = new ADODB.RecordsetClass();
					// Every column value from 1 on is looked up against link, with single quotes
					// doubled so the value stays one SQL string literal; the first match marks the
					// row as already stored.
					string text = "select * from TNews where link like '" + Conversions.ToString(ds.Tables[0].Rows[rowIndex][columnIndex]).Replace("'", "''") + "'";
					lookupRecordset.Open(text, connection, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
					if (!lookupRecordset.EOF)
					{
						exists = true;
						// The label collects the lookup SQL of each duplicate after the DSN
						// written above.
						label.Text = label.Text + "有資料" + text;
						break;
					}
					text = Conversions.ToString(ds.Tables[0].Rows[rowIndex][columnIndex]);
					newRecordset.Fields[columnIndex].Value = text;
					lookupRecordset = null;
				}
				// A duplicate row's AddNew is never updated, so only rows not found reach TNews.
				if (!exists)
				{
					newRecordset.Update(Type.Missing, Type.Missing);
				}
				newRecordset = null;
			}
			connection.Close();
		}

		public static void AddRecordset2Table(ref ADODB.Recordset rs, ref System.Web.UI.WebControls.Table Table)
		{
			// Reads from the current position to EOF, one table row per record and one
			// HTML-encoded cell per field; rs is left at EOF, so a second call with the same
			// recordset adds nothing.
			while (!rs.EOF)
			{
				System.Web.UI.WebControls.TableRow row = new System.Web.UI.WebControls.TableRow();
				for (int fieldIndex = 0; fieldIndex < rs.Fields.Count; fieldIndex++)
				{
					System.Web.UI.WebControls.TableCell cell = new System.Web.UI.WebControls.TableCell();
					cell.Text = System.Web.HttpUtility.HtmlEncode(Conversions.ToString(rs.Fields[fieldIndex].Value));
					row.Cells.Add(cell);
				}
				Table.Rows.Add(row);
				rs.MoveNext();
			}
		}

		public static void AddRst2Access(ref ADODB.Recordset rs, string DSN)
		{
			ADODB.Connection connection = new ADODB.ConnectionClass();
			connection.Open(DSN, "", "", -1);
			ADODB.Recordset maxRecordset = new ADODB.RecordsetClass();
			maxRecordset.Open("select max(number) as maxnum from TNews", connection, ADODB.CursorTypeEnum.adOpenUnspecified, ADODB.LockTypeEnum.adLockUnspecified, -1);
			int nextNumber;
			// BOF here tests for an empty result: numbering then starts at 1, otherwise at the
			// maximum plus 1, so with a maximum of 5 two records get 6 and 7.
			if (!maxRecordset.BOF && !Convert.IsDBNull(maxRecordset.Fields[0].Value))
			{
				nextNumber = Conversions.ToInteger(Operators.AddObject(maxRecordset.Fields[0].Value, 1));
			}
			else
			{
				nextNumber = 1;
			}
			while (!rs.EOF)
			{
				for (int recordIndex = 0; recordIndex < rs.RecordCount; recordIndex++)
				{
					// The insert names no columns, so rs must hold TNews's fields after number, in
					// table order; each value is quoted with single quotes doubled, so it's
					// becomes 'it''s', and Convert.ToString turns a null field into an empty
					// string.
					string sql = "insert into TNews values(" + Conversions.ToString(nextNumber);
					for (int fieldIndex = 0; fieldIndex < rs.Fields.Count; fieldIndex++)
					{
						sql = sql + ",'" + Convert.ToString(rs.Fields[fieldIndex].Value).Replace("'", "''") + "'";
					}
					sql += ")";
					object recordsAffected;
					connection.Execute(sql, out recordsAffected, -1);
					nextNumber = checked(nextNumber + 1);
					rs.MoveNext();
				}
			}
			connection.Close();
		}

		public static void ShowArow(string urlstr, string linkstr, string searchstr, ref System.Web.UI.WebControls.Table table)
		{
			System.Web.UI.WebControls.TableRow row = new System.Web.UI.WebControls.TableRow();
			System.Web.UI.WebControls.TableCell linkCell = new System.Web.UI.WebControls.TableCell();
			// The first match of searchstr is found ignoring case; with no match IndexOf gives -1
			// and Strings.Left throws on the negative length.
			string before = Strings.Left(linkstr, linkstr.IndexOf(searchstr, StringComparison.CurrentCultureIgnoreCase));
			// Mid is 1-based: for linkstr abKEYcd and searchstr key, before is ab, the match ends
			// before index 5, and Mid from position 6 gives cd.
			string after = Strings.Mid(linkstr, before.Length + searchstr.Length + 1, linkstr.Length);
			// The red part is cut from linkstr itself, so it keeps linkstr's case (KEY above); an
			// empty searchstr gives an empty red font followed by the whole text.
			linkCell.Text = "<a href=\"" + System.Web.HttpUtility.HtmlAttributeEncode(urlstr) + "\" target=_blank>" + System.Web.HttpUtility.HtmlEncode(before) + "<font color=red>" + System.Web.HttpUtility.HtmlEncode(linkstr.Substring(before.Length, searchstr.Length)) + "</font>" + System.Web.HttpUtility.HtmlEncode(after) + "</a>";
			row.Cells.Add(linkCell);
			System.Web.UI.WebControls.TableCell textCell = new System.Web.UI.WebControls.TableCell();
			// The second cell repeats the full text without the highlight.
			textCell.Text = System.Web.HttpUtility.HtmlEncode(linkstr);
			row.Cells.Add(textCell);
			table.Rows.Add(row);
		}

		public static string GetWebPage(string URL)
		{
			// The request always goes through one fixed proxy and waits 9999 ms; failures are not
			// caught and reach the caller.
			System.Net.WebProxy proxy = new System.Net.WebProxy();
			proxy.Address = new Uri("http://filter.example:3128");
			System.Net.WebRequest request = System.Net.WebRequest.Create(URL);
			request.Proxy = proxy;
			request.Timeout = 9999;
			using System.Net.WebResponse response = request.GetResponse();
			using System.IO.Stream stream = response.GetResponseStream();
			using System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.Default);
			// The body is decoded with Encoding.Default whatever charset the response declares.
			return reader.ReadToEnd();
		}

		public static System.Data.DataSet addrows(string col, string col1, System.Data.DataSet ds)
		{
			// The DataSet must hold a TNews table with number, link and title columns; it is
			// changed in place and the same instance is returned, with number set to an empty
			// string.
			System.Data.DataRow row = ds.Tables["TNews"].NewRow();
			row["number"] = "";
			row["link"] = col;
			row["title"] = col1;
			ds.Tables["TNews"].Rows.Add(row);
			return ds;
		}


		// Fields
		internal static ADODB.Connection NewsDB_conn;

		// Nested Types
		public class getChinatimeRst
		{
			// Fields
			private string _lstr;
			private string _rstr;
			private string _urlstr;
			private string _title;
			private string _resttext;
			public object[] GetChinatimeRst;

			// Methods
			public getChinatimeRst()
			{
				this._lstr = "";
				this._rstr = "";
				this._urlstr = "";
				this._title = "";
				this._resttext = "";
			}

			// Properties
			public object urlstr
			{
				get
				{
					return this._urlstr;
				}
				set
				{
					// Each setter stores its value through Conversions.ToString, so reading the
					// property back gives a string although its type is object.
					this._urlstr = Conversions.ToString(value);
				}
			}

			public object title
			{
				get
				{
					return this._title;
				}
				set
				{
					this._title = Conversions.ToString(value);
				}
			}

			public object resttext
			{
				get
				{
					return this._resttext;
				}
				set
				{
					this._resttext = Conversions.ToString(value);
				}
			}

			private object lstr
			{
				get
				{
					return this._lstr;
				}
				set
				{
					this._lstr = Conversions.ToString(value);
				}
			}

			private object rstr
			{
				get
				{
					return this._rstr;
				}
				set
				{
					this._rstr = Conversions.ToString(value);
				}
			}

			public void getnews(string Source)
			{
				string rest = null;
				try
				{
					// Mid is 1-based, so starting at IndexOf+1 keeps the text from <li> on: in
					// ab<li>x IndexOf is 2 and Mid from 3 gives <li>x. Without <li>, Mid gets
					// start 0 and throws, and resttext becomes stop.
					rest = Strings.Mid(Source, Source.IndexOf("<li>") + 1, Source.Length);
				}
				catch (Exception exception)
				{
					ProjectData.SetProjectError(exception);
					this._resttext = "stop";
					ProjectData.ClearProjectError();
				}
				try
				{
					// block runs from <li> to just before the first </a>; if rest is null after
					// the first failure, or has no </a>, the call throws and is caught below.
					string block = Strings.Left(rest, rest.IndexOf("</a>"));
					// The 0-based IndexOf is read by Mid as 1-based, so link starts one character
					// before the searched name, at the slash of an href such as /Name/x.htm.
					string link = Strings.Mid(block, block.IndexOf("Chinatimes"));
					// The URL is the fixed host plus link up to the space before target=, so the
					// href must be unquoted and followed by target=.
					this.urlstr = "http://news.chinatimes.com" + Strings.Left(link, link.IndexOf(" target="));
					// title first holds everything before </font>; the next lines keep only what
					// follows its last >, where +2 turns the 0-based index into the 1-based
					// position after it: for <font color=#000000>Hi this gives Hi, and a fixed
					// prefix is put in front.
					this.title = Strings.Left(block, block.IndexOf("</font>"));
					string titleText = Conversions.ToString(this.title);
					this.title = "中時電子報：" + Strings.Mid(titleText, titleText.LastIndexOf(">") + 2, titleText.Length);
				}
				catch (Exception exception)
				{
					ProjectData.SetProjectError(exception);
					this._resttext = "stop";
					ProjectData.ClearProjectError();
				}
				// After a failure in either block resttext is stop and stays so; otherwise it
				// holds rest from </a> on, so passing resttext to getnews again reads the next
				// <li> item.
				if (Operators.ConditionalCompareObjectNotEqual(this.resttext, "stop", false))
				{
					this._resttext = Strings.Mid(rest, rest.IndexOf("</a>") + 1, rest.Length);
				}
			}
		}

		public class getpagecode
		{
			// Fields
			private string _url;
			/// <summary>
			/// GetSource sets up a proxy only when this is 1; any other value leaves the request's
			/// default proxy.
			/// </summary>
			private int _proxyState;
			private string _proxyAddress;
			private string _proxyPort;
			private string _proxyAccount;
			private string _proxyPassword;
			private string _proxyDomain;
			private string _outFilePath;
			private string _outString;
			private string _noteMessage;
			public object[] GetPageCode;

			// Methods
			public getpagecode()
			{
				this._url = "";
				this._proxyState = 0;
				this._proxyAddress = "";
				this._proxyPort = "";
				this._proxyAccount = "";
				this._proxyPassword = "";
				this._proxyDomain = "";
				this._outFilePath = "";
				this._outString = "";
				this._noteMessage = "";
			}

			// Properties
			public string Url
			{
				get
				{
					return this._url;
				}
				set
				{
					this._url = value;
				}
			}

			public int ProxyState
			{
				get
				{
					return this._proxyState;
				}
				set
				{
					this._proxyState = value;
				}
			}

			public string ProxyAddress
			{
				get
				{
					return this._proxyAddress;
				}
				set
				{
					this._proxyAddress = value;
				}
			}

			public string ProxyPort
			{
				get
				{
					return this._proxyPort;
				}
				set
				{
					this._proxyPort = value;
				}
			}

			public string ProxyAccount
			{
				get
				{
					return this._proxyAccount;
				}
				set
				{
					this._proxyAccount = value;
				}
			}

			public string ProxyPassword
			{
				get
				{
					return this._proxyPassword;
				}
				set
				{
					this._proxyPassword = value;
				}
			}

			public string ProxyDomain
			{
				get
				{
					return this._proxyDomain;
				}
				set
				{
					this._proxyDomain = value;
				}
			}

			public string OutFilePath
			{
				get
				{
					return this._outFilePath;
				}
				set
				{
					this._outFilePath = value;
				}
			}

			public string OutString
			{
				get
				{
					return this._outString;
				}
				set
				{
					this._outString = value;
				}
			}

			public string NoteMessage
			{
				get
				{
					return this._noteMessage;
				}
				set
				{
					this._noteMessage = value;
				}
			}

			public void GetSource()
			{
				// Url must be set first: WebRequest.Create runs before the try, so an empty or
				// malformed Url throws to the caller instead of setting NoteMessage, and so does a
				// proxy address Uri rejects.
				System.Net.WebRequest request = System.Net.WebRequest.Create(this._url);
				if (this._proxyState == 1)
				{
					if (string.IsNullOrEmpty(this._proxyPort))
					{
						// The default port is written back, so ProxyPort reads 80 after the call.
						this._proxyPort = "80";
					}
					System.Net.WebProxy proxy = new System.Net.WebProxy();
					proxy.Address = new Uri(this._proxyAddress + ":" + this._proxyPort);
					proxy.Credentials = new System.Net.NetworkCredential(this._proxyAccount, this._proxyPassword, this._proxyDomain);
					request.Proxy = proxy;
				}
				request.Timeout = 9999;
				try
				{
					using System.Net.WebResponse response = request.GetResponse();
					using System.IO.Stream stream = response.GetResponseStream();
					using System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.Default);
					// On failure OutString keeps its earlier value and NoteMessage gets a fixed
					// message, which a later successful call does not clear.
					this._outString = reader.ReadToEnd();
				}
				catch (Exception exception)
				{
					ProjectData.SetProjectError(exception);
					this._noteMessage = "出錯了，請檢查網路是否連通";
					ProjectData.ClearProjectError();
				}
			}
		}
	}
}
