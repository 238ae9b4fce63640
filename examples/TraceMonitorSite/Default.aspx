<%@ Page Language="C#" Inherits="TraceSite.DefaultPage" %>
