using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Protocol;
using Talvizo.Shared.Content;

namespace Talvizo.Client.Presentation;

/// <summary>Emoji rendered beside text: one 16x16 icon per `:id:`, text for the rest.
/// Sprites need nearest filtering — linear smears them into mush.
/// One definition of an emoji's size and how skin tints it.</summary>
public static class EmojiArt
{
	public const int Size = 16;

	/// <summary>Null for anything that is not a loaded emoji sprite.</summary>
	public static Texture2D Texture(AssetRegistry assets, ChatEmoji emoji, string tone)
	{
		// Returns null when there is no registry or no "emoji." sprite for the id, so callers fall
		// back to writing the code as text.
		if (assets == null || !assets.HasSprite("emoji." + emoji.Id))
			return null;
		var texture = assets.GetSprite("emoji." + emoji.Id);
		var table = GameBuild.Looks;
		// Only emoji marked Skin are tinted, and only when the looks table knows the tone;
		// otherwise the sprite is drawn as loaded.
		var skin = emoji.Skin && table.Tone(tone) is { } recolour ? recolour : null;
		return skin is null ? texture : SkinPalette.Recolored(texture, skin, table);
	}

	public static RichTextLabel Label(string text, AssetRegistry assets, string tone, int fontSize)
	{
		var label = new RichTextLabel
		{
			BbcodeEnabled = false,
			FitContent = true,
			ScrollActive = false,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
		};
		// The theme override, not a Font property, is what sets the size of the label's normal
		// text.
		label.AddThemeFontSizeOverride("normal_font_size", fontSize);
		Append(label, text, assets, tone);
		return label;
	}

	/// <summary>Already-coloured pieces run together on one wrapping line: one icon or label
	/// cannot carry runs of different colours, and a second one cannot share its line.</summary>
	public static RichTextLabel Label(IReadOnlyList<(string Text, Color Colour)> pieces,
		AssetRegistry assets, string tone, int fontSize)
	{
		// Starts from an empty label so each piece below can be wrapped in its own colour push.
		var label = Label("", assets, tone, fontSize);
		foreach (var (text, colour) in pieces)
		{
			label.PushColor(colour);
			Append(label, text, assets, tone);
			// Pop closes the PushColor above; without it later pieces would inherit this piece's
			// colour.
			label.Pop();
		}
		return label;
	}

	static void Append(RichTextLabel label, string text, AssetRegistry assets, string tone)
	{
		foreach (var piece in ChatEmojis.Split(text))
		{
			// A code whose sprite is missing falls through and is written as its text.
			if (piece.Emoji is { } emoji && Texture(assets, emoji, tone) is { } sprite)
			{
				label.AddImage(sprite, Size, Size);
				continue;
			}
			label.AddText(piece.Text);
		}
	}

	/// <summary>What a run of text costs on one line: the width a label's wrap uses, each emoji
	/// code counting as one icon.</summary>
	public static float Width(string text, Font font, int fontSize) => ChatEmojis.Split(text).Sum(piece =>
		piece.Emoji is not null
			? Size
			: font.GetStringSize(piece.Text, HorizontalAlignment.Left, -1, fontSize).X);

	/// <summary>The emoji ids a text's `:name:` codes choose: what its icons are drawn from.</summary>
	public static IReadOnlyList<string> Ids(string text) =>
		ChatEmojis.Split(text).Where(piece => piece.Emoji is not null).Select(piece => piece.Emoji.Id).ToList();
}
