<%@ Application Inherits="Avatax.WebApi.App" Language="C#" %>
