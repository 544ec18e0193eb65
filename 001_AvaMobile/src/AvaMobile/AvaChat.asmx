<%@ WebService Language="C#" CodeBehind="AvaChat.asmx.cs" Class="AvaMobile.AvaChat" %>
