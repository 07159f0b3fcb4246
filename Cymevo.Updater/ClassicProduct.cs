using Cymevo.Licensing;

namespace Cymevo.Updater;

/// <summary>
/// The identifying names of one edition and year of the classic product, the installation the
/// launcher's releases replace: its program, its uninstaller and its data folder.
/// </summary>
public sealed class ClassicProduct
{
	public ClassicProduct(string edition, int year)
	{
		ArgumentException.ThrowIfNullOrEmpty(edition);
		_edition = edition;
		_year = year;
	}

	/// <summary>The classic product a CymeVo manifest's edition and year name.</summary>
	public static ClassicProduct For(ReleaseManifest manifest)
	{
		ArgumentNullException.ThrowIfNull(manifest);
		return manifest.Edition is { } edition && manifest.Year is { } year
			? new ClassicProduct(edition, year)
			: throw new ArgumentException("Not a cymevo manifest with edition and year.", nameof(manifest));
	}

	private readonly string _edition;
	private readonly int _year;

	/// <summary>The classic program, at the top of its folder.</summary>
	public string ProgramFile => "CymeVo.exe";

	/// <summary>The classic setup's uninstaller, at the top of its folder.</summary>
	public string UninstallerFile => "uninstall.exe";

	/// <summary>The classic installation's data folder, at the top of its folder.</summary>
	public string DataFolder => "Data";

	/// <summary>The product's name as messages show it.</summary>
	public string Name => $"CymeVo {_edition} {_year}";
}

public static class ClassicRegistrations
{
	/// <summary>A host without classic registrations has nothing to remove.</summary>
	public static IClassicRegistration None { get; } = new Nothing();

	/// <summary>Returns a message instead of throwing and changes nothing.</summary>
	private sealed class Nothing : IClassicRegistration
	{
		public string RemoveLeftovers(ClassicProduct product, string installDirectory)
			=> "the classic registration is not handled by this host";
	}
}
