<%@ WebService Language="C#" Class="DrateVio.Stubs.Servers.GnreLoteRecepcao" %>
