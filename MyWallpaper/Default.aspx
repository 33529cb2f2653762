<%@ Page Language="C#" MasterPageFile="~/Views/Shared/Site.Master" %>
<asp:Content ContentPlaceHolderID="TitleContent" runat="server">MyWallpaper</asp:Content>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
    <h1>Wallpapers for everyone</h1>
</asp:Content>
