<%@ Page Language="C#" Inherits="Nordenex.UI.BXComponentWorkerHandler" %>
<form id="form" runat="server"></form>
