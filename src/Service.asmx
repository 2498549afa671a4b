<%@ WebService Class="Service.WebHelpPlus.WebHelpPlus" %>
