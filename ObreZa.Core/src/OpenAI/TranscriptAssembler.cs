using System.Text;

namespace ObreZa.Core;

/// <summary>
/// Puts the realtime events' text in commit order: an item's transcript is given out once it
/// and every item committed before it have completed.
/// </summary>
public sealed class TranscriptAssembler
{
	readonly List<string> _order = [];                    // committed items not yet given out, oldest first
	readonly Dictionary<string, StringBuilder> _deltas = [];
	readonly Dictionary<string, string> _completed = [];

	/// <summary>Items committed and not yet given out.</summary>
	public int Pending => _order.Count;

	/// <summary>The text of the items not yet given out, as far as it has come.</summary>
	public string Live
	{
		get
		{
			var joiner = new TranscriptJoiner();
			foreach (var item in _order)
				joiner.Add(_completed.TryGetValue(item, out var done) ? done : _deltas.GetValueOrDefault(item)?.ToString() ?? "");
			return joiner.Text;
		}
	}

	/// <summary>Takes in one event; gives back the transcripts it finished, in commit order.</summary>
	public List<string> Take(RealtimeEvent e)
	{
		switch (e)
		{
			case CommittedEvent c: _order.Add(c.ItemId); break;
			case TranscriptionDeltaEvent d:
				if (!_deltas.TryGetValue(d.ItemId, out var text)) _deltas[d.ItemId] = text = new StringBuilder();
				text.Append(d.Delta);
				break;
			case TranscriptionCompletedEvent t: _completed[t.ItemId] = t.Transcript; _deltas.Remove(t.ItemId); break;
		}
		var finished = new List<string>();
		while (_order.Count > 0 && _completed.Remove(_order[0], out var transcript))
		{
			_order.RemoveAt(0);
			if (!string.IsNullOrWhiteSpace(transcript)) finished.Add(transcript);
		}
		return finished;
	}
}
