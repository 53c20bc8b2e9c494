<%@ WebService Class="Belvidex.Applications.Brileren.Api.Prometric.Appointment" Language="C#" %>
