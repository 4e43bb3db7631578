<%@ Page Language="C#" AutoEventWireup="false" Inherits="GetNews.WebForm3" %>
<html>
<head><title>全部新聞</title></head>
<body>
<form runat="server">
<asp:Label ID="Label1" runat="server">全部新聞</asp:Label><br />
<asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="WebForm1.aspx">今日新聞</asp:HyperLink>
<asp:DataGrid ID="DataGrid1" runat="server" />
</form>
</body>
</html>
