/*
 * Turns a before and an after snapshot into the list of things one install added, changed or
 * removed, and tells whether that list still carries a given product.
 */
namespace Synolin.Uninstaller.Domain.Models;

/// <summary>Everything one install changed.</summary>
public record InstallTrace(Guid Id, string Installer, string Folder, DateTime Started, DateTime Finished,
	InstallChange[] Changes)
{
	public string Label => $"{Started:dd/MM/yyyy HH:mm} · {Installer}";

	/// <summary>
	/// A change with a null ProductId never matches, and removals are skipped, so an install that
	/// only deleted a product's traces does not count as that product's install.
	/// </summary>
	public bool Matches(string id) => Changes.Any(c => c.ProductId?.Equals(id, StringComparison.OrdinalIgnoreCase) == true
		&& c.Action != "Đã xoá");

	/// <summary>
	/// The difference between two snapshots, matched by Kind and Path: added, removed, or a different Fingerprint -
	/// which is how an update that left the install folder in place shows up at all.
	/// </summary>
	public static InstallTrace Compare(string installer, string folder, InstallSnapshot before, InstallSnapshot after)
	{
		// The NUL separator keeps Kind and Path from running together into the same key;
		// ToDictionary throws if one snapshot holds the same Kind and Path twice, ignoring case.
		static Dictionary<string, TracePoint> Index(InstallSnapshot snapshot) =>
			snapshot.Points.ToDictionary(s => s.Kind + "\0" + s.Path, StringComparer.OrdinalIgnoreCase);

		var was = Index(before);
		var now = Index(after);

		var changes = new List<InstallChange>();
		foreach (var key in was.Keys.Union(now.Keys, StringComparer.OrdinalIgnoreCase))
		{
			was.TryGetValue(key, out var old);
			now.TryGetValue(key, out var current);
			if (old?.Fingerprint == current?.Fingerprint) continue;

			// The after-state is used whenever it exists, so added and changed points carry their
			// new product details; only a removal falls back to the old point.
			var shown = current ?? old!;
			changes.Add(new InstallChange(
				old == null ? "Đã thêm" : current == null ? "Đã xoá" : "Đã sửa",
				shown.Kind, shown.Path, shown.ProductId, shown.Product));
		}

		return new InstallTrace(Guid.NewGuid(), installer, folder, before.Started, after.Started,
			[.. changes.OrderByDescending(c => c.ProductId != null).ThenBy(c => c.Kind).ThenBy(c => c.Path)]);
	}
}
