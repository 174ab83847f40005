namespace HotelTvProvisioner;

/// <summary>
/// TV brand chosen on the ConfigureStep; Skyworth is the default.
/// </summary>
public enum TvBrand
{
    Skyworth,
    Tcl,
}
