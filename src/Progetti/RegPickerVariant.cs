/*
 * The three picker variants: Attivita, Promemoria and Costi.
 */
namespace Syrilio.Progetti;

public enum RegPickerVariant
{
    Attivita,
    Promemoria,
    Costi,
}
