using System.Text.Json.Serialization;

namespace PrivaVo.Core;

/// <summary>the pack dialog's answers, per input.</summary>
public sealed class PackOptions
{
    /// <summary>
    /// Lists are reference types, so Copy gives each copy its own list; without that, editing one
    /// copy's formats would change the other.
    /// </summary>
    public List<string> Formats { get; set; } = new() { "zip" };
    public string Encryption { get; set; } = "none";   // none / zipcrypto / aes256 / aes256+hdr
    /// <summary>
    /// JsonIgnore keeps the password out of any saved options; a deserialized copy always comes
    /// back with an empty password.
    /// </summary>
    [JsonIgnore] public string Password { get; set; } = "";  // secret: recent json, never
    public string Level { get; set; } = "1";
    public string Layout { get; set; } = "flat";       // flat / container / volumes / sfx
    public string Scope { get; set; } = "each";        // each / combine
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public bool Underscore { get; set; }
    public bool DeleteSource { get; set; }   // after a verified run
    public bool Verify { get; set; } = true;
    public string SfxEnv { get; set; } = "";
    public string SfxPath { get; set; } = "{name}";
    public List<string> SfxWrappers { get; set; } = new();

    /// <summary>
    /// MemberwiseClone shares reference fields, so every list added to this class needs its own
    /// copy here as well.
    /// </summary>
    public PackOptions Copy()
    {
        var c = (PackOptions)MemberwiseClone();
        c.Formats = new List<string>(Formats);
        c.SfxWrappers = new List<string>(SfxWrappers);
        return c;
    }
}

public sealed class UnpackOptions
{
    public string Target { get; set; } = "other";      // where / other
    public string Mode { get; set; } = "smart";        // single / multi / smart
    public string Overwrite { get; set; } = "rename";
    [JsonIgnore] public string Password { get; set; } = ""; // secret: recent json, never
    public bool DeleteArchives { get; set; }   // after a verified run only
    /// <summary>
    /// A shallow clone is enough only while every member is a string or bool; a list member would
    /// be shared between copies.
    /// </summary>
    public UnpackOptions Copy() => (UnpackOptions)MemberwiseClone();
}
