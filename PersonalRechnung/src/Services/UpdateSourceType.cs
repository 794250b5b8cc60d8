using global::System.Text.Json.Serialization;

namespace PersonalRechnung.Services;

/// <summary>
/// Art der Updatequelle in <c>app-update.json</c> (<see cref="AppUpdateConfig.SourceType"/>).
/// In der Datei als Name geschrieben (z.B. <c>"Simuliert"</c>), wie Program.cs sie liest.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<UpdateSourceType>))]
public enum UpdateSourceType
{
	/// <summary>GitHub-Releases (Owner/Repo bzw. SourceUrl).</summary>
	Github,
	/// <summary>Velopack-Feed über HTTP (SourceUrl).</summary>
	SimpleWeb,
	/// <summary>Lokaler Ordner (in dieser App nicht zugelassen).</summary>
	SimpleFile,
	/// <summary>Velopack Flow (SourceUrl).</summary>
	VelopackFlow,
	/// <summary>GitLab-Releases.</summary>
	Gitlab,
	/// <summary>Gitea-Releases.</summary>
	Gitea,
	/// <summary>Simulierter Update-Kanal (FeedUrl liefert einen <see cref="SimulatedFeedEntry"/>).</summary>
	Simuliert,
	/// <summary>Netzwerkfreigabe; Program.cs setzt VELOPACK_UPDATE_URL.</summary>
	UncPath,
	/// <summary>Lokaler Entwicklungsordner; Program.cs setzt VELOPACK_UPDATE_URL.</summary>
	LocalDevelopment,
	/// <summary>Absolute HTTP-Adresse; Program.cs setzt VELOPACK_UPDATE_URL.</summary>
	HttpAbsolute,
}
