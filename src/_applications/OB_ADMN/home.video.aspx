<%@ Page Language="C#" MasterPageFile="~/home.master" CodeFile="home.video.aspx.cs" Inherits="home_video" %>
<asp:Content ContentPlaceHolderID="cphMain" runat="server">
    <div id="divVideoContainer" runat="server"></div>
</asp:Content>
