<%@ Application Language="C#" CodeBehind="Global.asax.cs" Inherits="GenerateAndDownload.Global" %>
