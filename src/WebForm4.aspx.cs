/*
 * Lets the user search news titles by keyword and lists the matches in Table1. Every request runs
 * Page_Load, which appends a header row to Table1. On a postback from Button1, Button1_Click then
 * runs a query built from TextBox1. It hands each matching record's link and title, plus the typed
 * keyword, to Functions.ShowArow, which receives Table1 by reference. The Button1 setter keeps the
 * click handler attached to whichever button is assigned.
 */
namespace GetNews {
    using System;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.Data.SqlClient;

    /// <summary>
    ///		WebForm4 的摘要描述。
    /// </summary>
    public class WebForm4 : System.Web.UI.Page {

        #region Web Form Designer 產生的程式碼
        /// <summary>
        ///		此為設計工具支援所必須的方法 - 請勿使用程式碼編輯器修改
        ///		這個方法的內容。
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private void InitializeComponent() {

        }
        #endregion

        protected virtual Table Table1 {
            get {
                return _Table1;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                _Table1 = value;
            }
        }

        protected virtual TextBox TextBox1 {
            get {
                return _TextBox1;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                _TextBox1 = value;
            }
        }

        protected virtual Button Button1 {
            get {
                return _Button1;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                // Detaching from the old button before attaching to the new one keeps exactly one
                // Click subscription, so a replaced button no longer calls Button1_Click.
                if (_Button1 != null) {
                    _Button1.Click -= new System.EventHandler(Button1_Click);
                }
                _Button1 = value;
                if (_Button1 != null) {
                    _Button1.Click += new System.EventHandler(Button1_Click);
                }
            }
        }

        protected virtual Label Label1 {
            get {
                return _Label1;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                _Label1 = value;
            }
        }

        private void Page_Init(object sender, System.EventArgs e) {
            //
            // CODEGEN: 此為 ASP.NET Web Form Designer 必須的呼叫。
            //
            InitializeComponent();
        }

        protected virtual HyperLink HyperLink1 {
            get {
                return _HyperLink1;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                _HyperLink1 = value;
            }
        }

        /// <summary>
        /// Runs on every request, postbacks included, and the page raises Load before control
        /// events such as Click. The header row is therefore already in Table1 before Button1_Click
        /// adds result rows after it.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs e) {
            TableCell mtcCell1, mtcCell2;
            TableRow mtrRow1 = new TableRow();
 
            mtcCell1 = new TableCell();
            mtcCell1.Text = "新聞連結";            
            mtrRow1.Cells.Add(mtcCell1);
            
            mtcCell2 = new TableCell();
            mtcCell2.Text = "新聞標題";            
            mtrRow1.Cells.Add(mtcCell2);
                       
            Table1.Rows.Add(mtrRow1);
        }

        private void Button1_Click(object sender, System.EventArgs e) {
            ADODB.Recordset mrsTmp;
            // Doubling each single quote keeps the keyword inside the SQL string literal, so
            // O'Neil becomes O''Neil. A null Text becomes an empty keyword, which with the
            // wildcards below matches every title.
            string mstrKeyword = (TextBox1.Text == null) ? "" : TextBox1.Text.Replace("'", "''");
            // The keyword is wrapped in % wildcards so it matches anywhere in title; typing rain
            // gives title like '%rain%'.
            string mstrSQLStr = "select * from TNews where title like '%" + mstrKeyword + "%'";
            Table mtblTmp;
                      
            // Opens a keyset-cursor, optimistic-lock ADODB recordset through Functions.OpenRs; the
            // last argument is passed as null.
            mrsTmp = Functions.OpenRs(mstrSQLStr, ADODB.CursorTypeEnum.adOpenKeyset, ADODB.LockTypeEnum.adLockOptimistic, null);
            // Loops until EOF; an empty result adds nothing beyond the header row.
            while (!mrsTmp.EOF) {
                // 顯示內容                                
                mtblTmp = Table1;
                // Table1 is copied into a local because a property cannot be passed by ref, and
                // the value ShowArow leaves in the local is written back to Table1 afterwards. The
                // raw TextBox1.Text is passed here, not the quote-doubled keyword.
                Functions.ShowArow(System.Convert.ToString(mrsTmp.Fields["link"].Value),
                    System.Convert.ToString(mrsTmp.Fields["title"].Value), TextBox1.Text, ref mtblTmp);
                Table1 = mtblTmp;
                                
                mrsTmp.MoveNext();
            }
            // Releases the recordset once every matching row has been shown.
            mrsTmp.Close();
        }

        /// <summary>
        /// Load is subscribed before Init, but the page still raises Init first, so Page_Init runs
        /// before Page_Load.
        /// </summary>
        public WebForm4() {
            Load += new System.EventHandler(Page_Load);
            Init += new System.EventHandler(Page_Init);           
        }

        /* web form 自動添加的變數 */
        [System.Runtime.CompilerServices.AccessedThroughPropertyAttribute("Table1")]
        private Table _Table1;
        [System.Runtime.CompilerServices.AccessedThroughPropertyAttribute("TextBox1")]
        private TextBox _TextBox1;
        [System.Runtime.CompilerServices.AccessedThroughPropertyAttribute("Label1")]
        private Label _Label1;
        [System.Runtime.CompilerServices.AccessedThroughPropertyAttribute("HyperLink1")]
        private HyperLink _HyperLink1;
        [System.Runtime.CompilerServices.AccessedThroughPropertyAttribute("Button1")]
        private Button _Button1;
        private object designerPlaceholderDeclaration;
    }
}
