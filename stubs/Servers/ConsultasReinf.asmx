<%@ WebService Language="C#" Class="DrateVio.Stubs.Servers.ConsultasReinf" %>
