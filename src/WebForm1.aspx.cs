/*
 * Builds a news listing page. On the first request it uses the Functions helpers to fetch and
 * parse a listing, adds each parsed item to a TNews DataSet and to Table1, and passes the DataSet
 * to Functions.AddDataset2SQL with the NewsDSN setting. On every request, postbacks included, it
 * then reads all TNews rows from the NewsDatabase connection, highest number first, and binds them
 * to DataGrid1. DataGrid1_ItemDataBound HTML-encodes each bound cell, and the DataGrid1 setter
 * keeps that handler attached to whichever grid instance is assigned.
 */
namespace GetNews
{
	using System;
	using System.Data;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using Microsoft.VisualBasic;
	using Microsoft.VisualBasic.CompilerServices;
	
	public class WebForm1 : Page
	{
		// Methods
		public WebForm1()
		{
			this.Init += new EventHandler(this.Page_Init);
			this.Load += new EventHandler(this.Page_Load);
		}

		[DebuggerStepThrough]
		private void InitializeComponent()
		{
		}

		private void Page_Init(object sender, EventArgs e)
		{
			this.InitializeComponent();
		}

		private void Page_Load(object sender, EventArgs e)
		{
			string connectionString;
			string sql;
			DataSet set;
			System.Data.SqlClient.SqlDataAdapter adapter;
			System.Data.SqlClient.SqlConnection connection;
			if (!this.IsPostBack)
			{
				Functions.getChinatimeRst newsParser;
				Functions.getpagecode pageCode = new Functions.getpagecode();
				DataSet newsSet = new DataSet();
				pageCode.Url = "http://news.chinatimes.com/Chinatimes/rtnnews/rtnnews-index/0,3555,alllistExtend,00.html";
				pageCode.ProxyState = 1;
				pageCode.ProxyAddress = "http://filter.example";
				pageCode.ProxyPort = "3128";
				pageCode.GetSource();
				string message = pageCode.NoteMessage;
				// The label shows NoteMessage when GetSource left one; otherwise it shows the
				// proxy host and port that were used.
				if (string.IsNullOrEmpty(message))
				{
					this.Label1.Text = "使用 Proxy: " + pageCode.ProxyAddress + ":" + pageCode.ProxyPort;
				}
				else
				{
					this.Label1.Text = message;
				}
				newsParser = new Functions.getChinatimeRst();
				// The table is created as tnews but looked up as TNews. DataTableCollection
				// matches names case-insensitively when no exact-case match exists, so both names
				// reach the same table.
				newsSet.Tables.Add("tnews");
				newsSet.Tables["TNews"].Columns.Add("number");
				newsSet.Tables["TNews"].Columns.Add("link");
				newsSet.Tables["TNews"].Columns.Add("title");
				// A property cannot be passed by ref, so Table1 is copied to a local, passed to
				// ShowArow by ref on each pass, and written back after the loop.
				Table table = this.Table1;
				// The first getnews call parses OutString, and each later call parses the resttext
				// left by the previous call. The loop ends once resttext equals the string stop,
				// compared case-sensitively because the text-compare flag is false. Every pass,
				// including the one that produced stop, hands urlstr and title to addrows and
				// ShowArow.
				newsParser.getnews(pageCode.OutString);
				newsSet = Functions.addrows(Conversions.ToString(newsParser.urlstr), Conversions.ToString(newsParser.title), newsSet);
				Functions.ShowArow(Conversions.ToString(newsParser.urlstr), Conversions.ToString(newsParser.title), "", ref table);
				while (Operators.ConditionalCompareObjectNotEqual(newsParser.resttext, "stop", false))
				{
					newsParser.getnews(Conversions.ToString(newsParser.resttext));
					newsSet = Functions.addrows(Conversions.ToString(newsParser.urlstr), Conversions.ToString(newsParser.title), newsSet);
					Functions.ShowArow(Conversions.ToString(newsParser.urlstr), Conversions.ToString(newsParser.title), "", ref table);
				}
				this.Table1 = table;
				// The last row of the TNews table and the last row of Table1 are dropped. RemoveAt
				// throws if either collection is empty at this point.
				newsSet.Tables["TNews"].Rows.RemoveAt(newsSet.Tables["TNews"].Rows.Count - 1);
				this.Table1.Rows.RemoveAt(this.Table1.Rows.Count - 1);
				string dsn = System.Configuration.ConfigurationManager.AppSettings["NewsDSN"];
				// Label2 follows the same copy, ref and write-back pattern as Table1.
				Label label = this.Label2;
				Functions.AddDataset2SQL(ref newsSet, dsn, ref label);
				this.Label2 = label;
			}
			// These labels are set on every request, after the first-request block has run.
			this.Label1.Text = "您好！歡迎參觀今日新聞(新聞來源：中時電子報)";
			this.Label2.Text = "現在時間：" + Conversions.ToString(DateTime.Now);
			connectionString = System.Configuration.ConfigurationManager.AppSettings["NewsDatabase"];
			connection = new System.Data.SqlClient.SqlConnection(connectionString);
			// Open is called before the try, so a failed open leaves nothing to close. Once the
			// connection is open, finally closes it even when Fill throws.
			connection.Open();
			sql = "select * from TNews order by number DESC";
			adapter = new System.Data.SqlClient.SqlDataAdapter(sql, connection);
			set = new DataSet();
			try
			{
				adapter.Fill(set, "News");
			}
			finally
			{
				connection.Close();
			}
			// The DataSet holds a single table, News, and the grid binds to it as the default
			// table.
			this.DataGrid1.DataSource = set;
			this.DataGrid1.DataBind();
		}

		private void DataGrid1_ItemDataBound(object sender, DataGridItemEventArgs e)
		{
			// Only data rows are changed; header, footer, pager and separator items pass through
			// untouched.
			if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem || e.Item.ItemType == ListItemType.SelectedItem || e.Item.ItemType == ListItemType.EditItem)
			{
				foreach (TableCell cell in e.Item.Cells)
				{
					// Empty cells and the &nbsp; placeholder the grid emits for empty values are
					// skipped, because encoding the placeholder would display it literally. A
					// title such as a<b> becomes a&lt;b&gt;.
					if (cell.Text.Length > 0 && cell.Text != "&nbsp;")
					{
						cell.Text = HttpUtility.HtmlEncode(cell.Text);
					}
				}
			}
		}

		// Properties
		protected virtual DataGrid DataGrid1
		{
			get
			{
				return this._DataGrid1;
			}
			// The setter moves the ItemDataBound subscription from the old grid to the new one, so
			// the encoding handler is attached once to the assigned grid, and a null assignment
			// leaves none attached. Synchronized locks the page instance during the set.
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (this._DataGrid1 != null)
				{
					this._DataGrid1.ItemDataBound -= new DataGridItemEventHandler(this.DataGrid1_ItemDataBound);
				}
				this._DataGrid1 = value;
				if (this._DataGrid1 != null)
				{
					this._DataGrid1.ItemDataBound += new DataGridItemEventHandler(this.DataGrid1_ItemDataBound);
				}
			}
		}

		protected virtual HyperLink HyperLink2
		{
			get
			{
				return this._HyperLink2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._HyperLink2 = value;
			}
		}

		protected virtual Label Label2
		{
			get
			{
				return this._Label2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._Label2 = value;
			}
		}

		protected virtual HyperLink HyperLink1
		{
			get
			{
				return this._HyperLink1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._HyperLink1 = value;
			}
		}

		protected virtual Label Label1
		{
			get
			{
				return this._Label1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._Label1 = value;
			}
		}

		protected virtual Table Table1
		{
			get
			{
				return this._Table1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._Table1 = value;
			}
		}

		// Fields
		[AccessedThroughProperty("Table1")]
		private Table _Table1;
		[AccessedThroughProperty("Label1")]
		private Label _Label1;
		[AccessedThroughProperty("DataGrid1")]
		private DataGrid _DataGrid1;
		[AccessedThroughProperty("HyperLink1")]
		private HyperLink _HyperLink1;
		[AccessedThroughProperty("Label2")]
		private Label _Label2;
		[AccessedThroughProperty("HyperLink2")]
		private HyperLink _HyperLink2;
		private object designerPlaceholderDeclaration;
	}
}
