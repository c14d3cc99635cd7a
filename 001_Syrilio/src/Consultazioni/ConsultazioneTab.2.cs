namespace Syrilio.Consultazioni;
