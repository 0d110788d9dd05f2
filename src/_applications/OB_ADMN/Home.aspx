<%@ Page Language="C#" CodeFile="Home.aspx.cs" Inherits="home_editor" %>
<!DOCTYPE html>
<html>
<head><title>Editor upload</title></head>
<body>
    <form id="frmMain" runat="server"></form>
</body>
</html>
