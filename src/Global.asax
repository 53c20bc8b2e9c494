<%@ Application Inherits="Belvidex.Applications.Brileren.Api.Global" Language="C#" %>
