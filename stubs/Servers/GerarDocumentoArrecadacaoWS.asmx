<%@ WebService Language="C#" Class="DrateVio.Stubs.Servers.GerarDocumentoArrecadacaoWS" %>
