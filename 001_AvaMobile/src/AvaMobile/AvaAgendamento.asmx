<%@ WebService Language="C#" CodeBehind="AvaAgendamento.asmx.cs" Class="AvaMobile.AvaAgendamento" %>
