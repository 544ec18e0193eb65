<%@ WebService Language="C#" CodeBehind="AvaCheckList.asmx.cs" Class="AvaMobile.AvaCheckList" %>
