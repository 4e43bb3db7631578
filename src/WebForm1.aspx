<%@ Page Language="C#" AutoEventWireup="false" Inherits="GetNews.WebForm1" %>
<html>
<head><title>今日新聞</title></head>
<body>
<form runat="server">
<asp:Label ID="Label1" runat="server" /><br />
<asp:Label ID="Label2" runat="server" /><br />
<asp:HyperLink ID="HyperLink1" runat="server" NavigateUrl="WebForm2.aspx">新聞標題查詢</asp:HyperLink>
<asp:HyperLink ID="HyperLink2" runat="server" NavigateUrl="WebForm3.aspx">全部新聞</asp:HyperLink>
<asp:Table ID="Table1" runat="server" />
<asp:DataGrid ID="DataGrid1" runat="server" />
</form>
</body>
</html>
