<%@ Page Language="C#" Inherits="Nordenex.UI.BXComponentLoaderHandler" %>
<form id="form" runat="server"></form>
