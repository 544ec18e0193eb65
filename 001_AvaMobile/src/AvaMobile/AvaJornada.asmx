<%@ WebService Language="C#" CodeBehind="AvaJornada.asmx.cs" Class="AvaMobile.AvaJornada" %>
