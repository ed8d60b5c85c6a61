<%@ WebHandler Language="C#" CodeBehind="GenerateAndDownload.ashx.cs" Class="GenerateAndDownload.GenerateAndDownload" %>
