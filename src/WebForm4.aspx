<%@ Page Language="C#" AutoEventWireup="false" Inherits="GetNews.WebForm4" %>
<html>
<head><title>關鍵字查詢</title></head>
<body>
<form runat="server">
<asp:Label ID="Label1" runat="server">關鍵字查詢</asp:Label><br />
<asp:TextBox ID="TextBox1" runat="server" />
<asp:Button ID="Button1" runat="server" Text="查詢" />
<asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="WebForm1.aspx">今日新聞</asp:HyperLink>
<asp:Table ID="Table1" runat="server" />
</form>
</body>
</html>
