/*
 * Searches stored news by title. Button1's click calls Open_DB, which queries TNews for rows whose
 * title contains TextBox1's text and binds the result to DataGrid1. Page_Load does nothing, so the
 * grid is filled only in response to the button. DataGrid1_ItemDataBound HTML-encodes each bound
 * data cell, and the DataGrid1 and Button1 setters keep their handlers attached to the assigned
 * controls.
 */
namespace GetNews
{
	using System;
	using System.Diagnostics;
	using System.Runtime.CompilerServices;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using Microsoft.VisualBasic;
	
	public class WebForm2 : Page
	{
		// Methods
		public WebForm2()
		{
			this.Load += new EventHandler(this.Page_Load);
			this.Init += new EventHandler(this.Page_Init);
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
		}

		public void Open_DB()
		{
			string connectionString;
			System.Data.SqlClient.SqlCommand command;
			System.Data.SqlClient.SqlConnection connection;
			connectionString = System.Configuration.ConfigurationManager.AppSettings["NewsDatabase"];
			connection = new System.Data.SqlClient.SqlConnection(connectionString);
			connection.Open();
			command = new System.Data.SqlClient.SqlCommand();
			// The search text is sent as a parameter wrapped in %, so it is never spliced into the
			// SQL. Any % or _ the user types still acts as a LIKE wildcard, and an empty box
			// becomes %%, which matches every non-null title.
			command.CommandText = "select * from TNews where title like @title";
			command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@title", "%" + this.TextBox1.Text + "%"));
			command.Connection = connection;
			try
			{
				// DataBind reads the whole SqlDataReader before the finally block closes the
				// connection, so the grid holds its rows before the reader stops being usable.
				this.DataGrid1.DataSource = command.ExecuteReader();
				this.DataGrid1.DataBind();
			}
			finally
			{
				connection.Close();
			}
		}

		private void Button1_Click(object sender, EventArgs e)
		{
			this.Open_DB();
		}

		private void DataGrid1_ItemDataBound(object sender, DataGridItemEventArgs e)
		{
			// Only data rows are encoded. Empty cells and the &nbsp; placeholder are skipped so
			// the placeholder is not shown as literal text.
			if (e.Item.ItemType == ListItemType.Item || e.Item.ItemType == ListItemType.AlternatingItem || e.Item.ItemType == ListItemType.SelectedItem || e.Item.ItemType == ListItemType.EditItem)
			{
				foreach (TableCell cell in e.Item.Cells)
				{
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
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				// The grid subscription moves with the assigned control, exactly as the Button1
				// setter does for Click.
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

		protected virtual Button Button1
		{
			get
			{
				return this._Button1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				// Button1_Click fires only for the button assigned through this setter, and
				// assigning null detaches the handler.
				if (this._Button1 != null)
				{
					this._Button1.Click -= new EventHandler(this.Button1_Click);
				}
				this._Button1 = value;
				if (this._Button1 != null)
				{
					this._Button1.Click += new EventHandler(this.Button1_Click);
				}
			}
		}

		protected virtual TextBox TextBox1
		{
			get
			{
				return this._TextBox1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				this._TextBox1 = value;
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

		// Fields
		[AccessedThroughProperty("HyperLink1")]
		private HyperLink _HyperLink1;
		[AccessedThroughProperty("Label1")]
		private Label _Label1;
		[AccessedThroughProperty("DataGrid1")]
		private DataGrid _DataGrid1;
		[AccessedThroughProperty("Button1")]
		private Button _Button1;
		[AccessedThroughProperty("TextBox1")]
		private TextBox _TextBox1;
		private object designerPlaceholderDeclaration;
	}
}
