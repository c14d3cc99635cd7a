/*
 * Enumerates eight data types with fixed values zero to seven.
 */
using Dapper;

namespace Syrilio.Cdata;

public enum CdataType
{
    Integer = 0,
    Float = 1,
    Boolean = 2,
    Combo = 3,
    Text = 4,
    Memo = 5,
    Date = 6,
    Module = 7
}
