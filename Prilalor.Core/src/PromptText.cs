using System;
using System.Linq;

namespace Prilalor.Core;

/// <summary>
/// The user's words out of an outgoing prompt: they live under a "User prompt:"
/// label and end at the first blank line or section label that follows.
/// </summary>
internal static class PromptText
{
	// Section labels that follow "User prompt:" on a fresh line in an
	// outgoing prompt; each one ends the user's words.
	internal static readonly string[] SectionLabels =
		["Materials:", "Render style:", "Reference images (image 1 is the base):",
		 "Reference image instructions:", "Scene parameters:", "Conditions:",
		 "Finish:", "The drawing is annotated."];

	private const string UserLabel = "User prompt:";
	private const string NoneTyped = "(none —";

	/// <summary>The user's words out of <paramref name="prompt"/> — null when there are none or it wasn't given.</summary>
	public static string? ForDisplay(string? prompt)
	{
		// A null prompt yields null; a prompt with no "User prompt:" label at a line start comes
		// back whole.
		if (prompt is null) return null;
		var start = LabelAt(prompt, UserLabel, startOk: true);
		if (start < 0) return prompt;      // not one of ours; show it as it came
		var tail = prompt[(start + UserLabel.Length)..];
		// The user's words end at the first blank line or section label.
		var end = tail.Length;
		var blank = BlankLine(tail);
		if (blank >= 0) end = Math.Min(end, blank);
		foreach (var label in SectionLabels) { var i = LabelAt(tail, label, false); if (i >= 0) end = Math.Min(end, i); }
		var part = tail[..end].Trim();
		// A prompt whose user part opens with "(none —" carries no typed words, so it shows as
		// nothing.
		if (part.StartsWith(NoneTyped, StringComparison.Ordinal)) return null;
		return part.Length == 0 ? null : Unquote(part);
	}

	// The label must open a fresh line, so typed words that merely mention one
	// inside their text never cut the prompt.
	private static int LabelAt(string text, string label, bool startOk)
	{
		// Every occurrence is tried in turn, so an earlier mid-line mention never hides a later
		// one that opens a line.
		for (var at = text.IndexOf(label, StringComparison.Ordinal); at >= 0; at = text.IndexOf(label, at + 1, StringComparison.Ordinal))
		{
			// Walks back over tabs, carriage returns and spaces; up to one such character may sit
			// before the label.
			var home = at - 1; while (home >= 0 && (text[home] is '\t' or '\r' or ' ')) home--;
			var indent = at - 1 - home;
			// At the text's start the label counts only when startOk is set; elsewhere the nearest
			// non-blank before it must be a newline.
			if (home < 0 ? startOk && indent < 2 : text[home] == '\n' && indent < 2) return at;
		}
		return -1;
	}

	// The blank line that closes the user's words before the rest of the prompt.
	private static int BlankLine(string text)
	{
		for (var nl = text.IndexOf('\n'); nl >= 0 && nl < text.Length; nl = text.IndexOf('\n', nl + 1))
		{
			var start = nl + 1;
			while (start < text.Length && text[start] is '\t' or '\r' or ' ') start++;
			// A line holding only tabs, spaces or carriage returns is blank; the index returned is
			// the newline before it, so the words stop there.
			if (start < text.Length && text[start] == '\n') return nl;   // this line is blank
			if (start >= text.Length) return -1;                         // nothing follows it
		}
		return -1;
	}

	/// <summary>
	/// Only a wholly quoted text with exactly two quote marks loses them, so "a" and "b" stays as
	/// typed.
	/// </summary>
	private static string Unquote(string text) => text.Length >= 2 && text[0] == '"' && text[^1] == '"' && text.Count(c => c == '"') == 2
		? text[1..^1].Trim() : text;
}
