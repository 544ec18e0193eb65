<%@ WebService Language="C#" Class="DrateVio.Stubs.Servers.RecepcaoLoteReinf" %>
