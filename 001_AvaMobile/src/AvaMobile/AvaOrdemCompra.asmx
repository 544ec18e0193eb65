<%@ WebService Language="C#" CodeBehind="AvaOrdemCompra.asmx.cs" Class="AvaMobile.AvaOrdemCompra" %>
