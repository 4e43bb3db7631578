/*
 * Shows every row of the TNews table in a grid. The constructor subscribes Page_Init and Page_Load
 * to the page's Init and Load events, so on each request InitializeComponent runs first and
 * Page_Load then queries the database and binds DataGrid1. Label1 and HyperLink1 are exposed as
 * properties but not used by the code here.
 */
namespace GetNews {
    using System;
    using System.Data;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.Data.SqlClient;

    /// <summary>
    ///		WebForm3 的摘要描述。
    /// </summary>
    public class WebForm3 : System.Web.UI.Page {

        #region Web Form Designer 產生的程式碼
        /// <summary>
        ///		此為設計工具支援所必須的方法 - 請勿使用程式碼編輯器修改
        ///		這個方法的內容。
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private void InitializeComponent() {

        }
        #endregion

        /// <summary>
        /// Wraps _DataGrid1; the synchronized setter locks on the page instance while the field is
        /// assigned.
        /// </summary>
        protected virtual DataGrid DataGrid1 {
            get {
                return _DataGrid1;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                _DataGrid1 = value;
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

        private void Page_Load(object sender, System.EventArgs e)
        {
            DataSet dset;
            SqlDataAdapter da;
            SqlConnection cnn;
            // The connection string comes from the NewsDatabase app setting; if that key is
            // missing the value is null and Open below fails.
            string connectionString = System.Configuration.ConfigurationManager.AppSettings["NewsDatabase"];

            cnn = new SqlConnection(connectionString);
            // Open sits outside the try, so if it throws there is no connection to close; once it
            // is open, the finally below closes it even when Fill fails.
            cnn.Open();

            string SQLStr = "select * from TNews";   
            da = new SqlDataAdapter (SQLStr, cnn);      
            dset = new DataSet() ;
            try {
                // Because the connection is already open, Fill leaves it open, which is why it is
                // closed explicitly; all TNews rows land in a DataSet table named News.
                da.Fill (dset, "News");
            } finally {
                cnn.Close();
            }
            // The grid is bound to the whole DataSet; with no DataMember set it shows the first
            // table, here News.
            DataGrid1.DataSource = dset;
            DataGrid1.DataBind();
        }



        /// <summary>
        /// The handlers are wired here, not by name, so Page_Init and Page_Load run only because of
        /// these subscriptions.
        /// </summary>
        public WebForm3() {
            Init += new System.EventHandler(Page_Init);
            Load += new System.EventHandler(Page_Load);
        }
        
        /*以下為自動添加的宣告 */
        [System.Runtime.CompilerServices.AccessedThroughPropertyAttribute("Label1")]
        private Label _Label1;
        [System.Runtime.CompilerServices.AccessedThroughPropertyAttribute("DataGrid1")]
        private DataGrid _DataGrid1;
        [System.Runtime.CompilerServices.AccessedThroughPropertyAttribute("HyperLink1")]
        private HyperLink _HyperLink1;
        private object designerPlaceholderDeclaration;
    }
}
