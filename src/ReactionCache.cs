/*
 * Holds the chosen reaction type and a sticker record of id, package id and package version.
 */
using System.Text.Json;

namespace VoipLiteUtilities.Models
{
	public class ReactionCache
	{
		public int SeletedType { set; get; }

		public StickerCacheInfo SelectedSticker { set; get; }

		public struct StickerCacheInfo { public string Id { set; get; } public string PkgId { set; get; } public string PkgVer { set; get; } };
	}
}
