<%@ WebService Language="C#" CodeBehind="InvoiCy.asmx.cs" Class="DrateVio.Stubs.Servers.InvoiCyRecepcao" %>
