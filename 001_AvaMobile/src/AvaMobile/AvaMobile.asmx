<%@ WebService Language="C#" CodeBehind="AvaMobile.asmx.cs" Class="AvaMobile.AvaMobile" %>
