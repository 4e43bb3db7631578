<%@ Application Inherits="GetNews.Global" %>
