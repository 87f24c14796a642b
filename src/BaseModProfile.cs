namespace PelteNo;

/// <summary>The two base mod builds that the add-on supports.</summary>
internal enum BaseModProfile
{
    Official1819,
    LegacyFork1818
}
