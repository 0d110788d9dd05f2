<%@ Page Language="C#" MasterPageFile="~/home.master" CodeFile="home.upload.aspx.cs" Inherits="home_upload" %>
<%@ Import Namespace="Welravia.Web.Utils" %>
<asp:Content ContentPlaceHolderID="cphMain" runat="server">
    <div class="<%= HttpUtility.HtmlAttributeEncode(this.CssClass) %>">
        <asp:FileUpload ID="flUpload" runat="server" />
        <asp:Button ID="clSubmit" runat="server" Text="Upload" />
        Max size: <asp:Label ID="lblSize" runat="server" />
        <span id="spanSeperator" runat="server" visible="false">|
            <a id="lnkUploadedFile" runat="server" target="_blank">Uploaded file</a>
        </span>
        <asp:HiddenField ID="hdLastUploadedFile" runat="server" />
        <asp:HiddenField ID="hdLastUploadFileOriginalName" runat="server" />
        <asp:HiddenField ID="hdLastUploadFilePath" runat="server" />
    </div>
    <script type="text/javascript">
        // Hands the result to the parent window's function of the same name, ElementRefID first
        function callParent(name, args) {
            var parentWindow = window.parent;
            if (parentWindow && parentWindow !== window && typeof parentWindow[name] === "function") {
                parentWindow[name].apply(parentWindow, ["<%= CUtils.JSEncodeV2(this.ElementRefID) %>"].concat(Array.prototype.slice.call(args)));
            }
        }
        function ParentFileUploadComplete() { callParent("ParentFileUploadComplete", arguments); }
        function ParentAddUserError() { callParent("ParentAddUserError", arguments); }
        <% if (this.IsUploadOnChange == (int)enCETriState.Yes) { %>
        document.getElementById("<%= flUpload.ClientID %>").onchange = function () {
            document.getElementById("<%= clSubmit.ClientID %>").click();
        };
        <% } %>
    </script>
</asp:Content>
