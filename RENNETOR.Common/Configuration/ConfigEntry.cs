using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENNETOR.Common.Configuration;

/// <summary>
/// Represents a single entry in a POS solution's central configuration repository.
/// </summary>
public class ConfigEntry
{
    /// <summary>
    /// The ID of the configuration entry.
    /// </summary>
    [JsonPropertyName("id")]
    public int Id { get; }
    
    /// <summary>
    /// Name of the configuration entry.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; }
    
    /// <summary>
    /// Date and time of creation of the configuration entry.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; }
    
    /// <summary>
    /// Username of the creator of the configuration entry.
    /// </summary>
    [JsonPropertyName("createdBy")]
    public string CreatedBy { get; }
    
    /// <summary>
    /// Date and time of last update of the configuration entry.
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAt { get; }
    
    /// <summary>
    /// Username of the last updater of the configuration entry.
    /// </summary>
    [JsonPropertyName("updatedBy")]
    public string UpdatedBy { get; }

    /// <summary>
    /// Initializes a new immutable instance of the <see cref="ConfigEntry"/> class.
    /// </summary>
    /// <param name="id">Value to set <see cref="Id"/> to.</param>
    /// <param name="name">Value to set <see cref="Name"/> to.</param>
    /// <param name="createdAt">Value to set <see cref="CreatedAt"/> to.</param>
    /// <param name="createdBy">Value to set <see cref="CreatedBy"/> to.</param>
    /// <param name="updatedAt">Value to set <see cref="UpdatedAt"/> to.</param>
    /// <param name="updatedBy">Value to set <see cref="UpdatedBy"/> to.</param>
    public ConfigEntry(int id, string name, DateTime createdAt, string createdBy, DateTime updatedAt, string updatedBy)
    {
        // Timestamps are kept exactly as deserialized; no time zone conversion happens.
        Id = id;
        Name = name;
        CreatedAt = createdAt;
        CreatedBy = createdBy;
        UpdatedAt = updatedAt;
        UpdatedBy = updatedBy;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Used in log messages, e.g. "12: Kitchen".
        return $"{Id}: {Name}";
    }
}

/// <summary>
/// A list of <see cref="ConfigEntry"/> instances returned by an API request to /config/entries.
/// </summary>
public class ConfigEntryList
{
    /// <summary>
    /// List of <see cref="ConfigEntry"/>s.
    /// </summary>
    [JsonPropertyName("data")]
    public IList<ConfigEntry> Entries { get; }

    /// <summary>
    /// Initializes a new immutable instance of the <see cref="ConfigEntryList"/> class.
    /// </summary>
    /// <param name="entries">Value to set <see cref="Entries"/> to.</param>
    public ConfigEntryList(IList<ConfigEntry> entries)
    {
        // The list is stored by reference, not copied.
        Entries = entries;
    }
}
