<%@ WebService Language="C#" CodeBehind="AvaColetaEntrega.asmx.cs" Class="AvaMobile.AvaColetaEntrega" %>
