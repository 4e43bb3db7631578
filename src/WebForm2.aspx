<%@ Page Language="C#" AutoEventWireup="false" Inherits="GetNews.WebForm2" %>
<html>
<head><title>新聞標題查詢</title></head>
<body>
<form runat="server">
<asp:Label ID="Label1" runat="server">新聞標題查詢</asp:Label><br />
<asp:TextBox ID="TextBox1" runat="server" />
<asp:Button ID="Button1" runat="server" Text="查詢" />
<asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="WebForm4.aspx">關鍵字查詢</asp:HyperLink>
<asp:DataGrid ID="DataGrid1" runat="server" />
</form>
</body>
</html>
