/*
 * Reads an image's pixel width and height straight from its header bytes, without decoding the
 * picture. Of picks a format reader by the leading signature bytes and returns only a size whose
 * sides are both positive, so a negative or zero result from any reader becomes null. The JPEG and
 * HEIF readers also check for a rotation tag and swap the sides when the picture is turned by 90
 * degrees, so callers get the size as shown. Each reader checks lengths before it reads, and
 * returns null on short or malformed input rather than throwing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Pelratix.Core.Conversations;

/// <summary>
/// Represents the pixel size of a picture.
/// </summary>
public readonly record struct PictureSize(int Width, int Height) {
	/// <summary>
	/// Only the first 64 KiB of a HEIF file are searched for property boxes.
	/// </summary>
	private const int HeifSearch = 64 * 1024;

	/// <summary>
	/// Gets the visual dimensions from an original image, or <c>null</c>
	/// when the image is unknown, corrupt, or has no finite dimensions.
	/// </summary>
	/// <param name="picture">Original picture bytes.</param>
	/// <returns>Parsed or correctly-oriented dimensions.</returns>
	public static PictureSize? Of(ReadOnlySpan<byte> picture) {
		PictureSize? Size = picture switch {
			[0x89, (byte)'P', (byte)'N', (byte)'G', ..] => Png(picture),
			[(byte)'G', (byte)'I', (byte)'F', (byte)'8', ..] => Gif(picture),
			[0xFF, 0xD8, ..] => Jpeg(picture),
			[
				(byte)'R', (byte)'I', (byte)'F', (byte)'F',
				_, _, _, _,
				(byte)'W', (byte)'E', (byte)'B', (byte)'P', ..
			] => WebP(picture),
			[
				_, _, _, _,
				(byte)'f', (byte)'t', (byte)'y', (byte)'p', ..
			] => Heif(picture),
			_ => null,
		};

		// PNG reads signed 32-bit values, so a header with the top bit set gives a negative side
		// and is dropped here.
		return Size is { Width: > 0, Height: > 0 } ? Size : null;
	}

	private static PictureSize? Png(ReadOnlySpan<byte> picture) => picture.Length < 24 ? null :
		new(BinaryPrimitives.ReadInt32BigEndian(picture[16..]), BinaryPrimitives.ReadInt32BigEndian(picture[20..]));

	private static PictureSize? Gif(ReadOnlySpan<byte> picture) => picture.Length < 10 ? null :
		new(BinaryPrimitives.ReadUInt16LittleEndian(picture[6..]), BinaryPrimitives.ReadUInt16LittleEndian(picture[8..]));

	private static PictureSize? WebP(ReadOnlySpan<byte> picture) {
		if (picture.Length < 30)
			return null;

		var Format = picture.Slice(12, 4);
		// Lossy VP8 keeps 14-bit sizes at bytes 26 and 28. The top two bits hold a scale and are
		// masked off.
		if (Format.SequenceEqual("VP8 "u8))
			return new PictureSize(BinaryPrimitives.ReadUInt16LittleEndian(picture[26..]) & 0x3FFF,
				BinaryPrimitives.ReadUInt16LittleEndian(picture[28..]) & 0x3FFF);

		if (Format.SequenceEqual("VP8L"u8))
			return Lossless(picture.Slice(21, 4));

		// VP8X stores each side minus one in 24 bits, so stored bytes FF 00 00 give a width of
		// 256.
		if (Format.SequenceEqual("VP8X"u8))
			return new PictureSize(1 + ReadUInt24LittleEndian(picture[24..]),
				1 + ReadUInt24LittleEndian(picture[27..]));

		return null;
	}

	private static PictureSize Lossless(ReadOnlySpan<byte> bits) {
		// VP8L packs width minus one in the low 14 bits and height minus one in the next 14 bits.
		// For example, bits[0]=0xFF and bits[1]=0x00 give a width of 256.
		var Width = 1 + (bits[0] | ((bits[1] & 0x3F) << 8));
		var Height = 1 + ((bits[1] >> 6) | (bits[2] << 2) | ((bits[3] & 0x0F) << 10));
		return new PictureSize(Width, Height);
	}

	private static int ReadUInt24LittleEndian(ReadOnlySpan<byte> bytes)
		=> bytes[0] | (bytes[1] << 8) | (bytes[2] << 16);

	private static PictureSize? Jpeg(ReadOnlySpan<byte> picture) {
		PictureSize? Natural = null;
		var TurnedByExif = false;

		// Segments are walked from offset 2 until a frame header is found. Only APP1 segments seen
		// before it can mark the picture as turned. The bound Index + 9 keeps the size reads at
		// +5..+8 in range.
		for (var Index = 2; Natural == null && Index + 9 < picture.Length && picture[Index] == 0xFF; ) {
			var Marker = picture[Index + 1];
			// The stored length counts its own two bytes, so any value below 2 is malformed and
			// the next segment starts 2 + Length further on.
			var Length = (int)BinaryPrimitives.ReadUInt16BigEndian(picture[(Index + 2)..]);
			if (Length < 2)
				return null;

			if (Marker == 0xE1)
				TurnedByExif |= IsTurnedByExif(
					picture.Slice(Index + 4, Math.Min(Length - 2, picture.Length - Index - 4)));

			if (IsFrameStart(Marker))
				Natural = new PictureSize(
					BinaryPrimitives.ReadUInt16BigEndian(picture[(Index + 7)..]),
					BinaryPrimitives.ReadUInt16BigEndian(picture[(Index + 5)..]));

			Index += 2 + Length;
		}

		if (TurnedByExif && Natural is { } Size)
			return new PictureSize(Size.Height, Size.Width);

		return Natural;
	}

	/// <summary>
	/// SOF markers run from 0xC0 to 0xCF, but 0xC4, 0xC8 and 0xCC are other segment types and are
	/// left out.
	/// </summary>
	private static bool IsFrameStart(byte Marker) => Marker is >= 192 and <= 207
		and not 196 and not 200 and not 204;

	private static bool IsTurnedByExif(ReadOnlySpan<byte> segment) {
		if (segment.Length < 14 || !segment.StartsWith("Exif\0\0"u8))
			return false;

		var Tiff = segment[6..];
		var IsLittle = Tiff.StartsWith("II"u8);
		// The IFD0 offset is widened to ulong so that a huge value cannot overflow the bounds
		// check.
		var Offset = Read32(Tiff[4..], IsLittle);
		if ((ulong)Offset + 2 > (ulong)Tiff.Length)
			return false;

		var Count = Read16(Tiff[(int)Offset..], IsLittle);
		for (var Index = 0; Index < Count; Index++) {
			var Entry = (int)Offset + 2 + (Index * 12);
			if (Entry + 12 > Tiff.Length)
				return false;

			if (Read16(Tiff[Entry..], IsLittle) != 0x0112)
				continue;

			var Orientation = Read16(Tiff[(Entry + 8)..], IsLittle);
			// EXIF orientations 5 to 8 swap the axes, so only these cause the width and height to
			// be exchanged.
			return Orientation is >= 5 and <= 8;
		}

		return false;
	}

	private static int Read16(ReadOnlySpan<byte> bytes, bool IsLittle) => IsLittle ?
		BinaryPrimitives.ReadUInt16LittleEndian(bytes) :
		BinaryPrimitives.ReadUInt16BigEndian(bytes);

	private static uint Read32(ReadOnlySpan<byte> bytes, bool IsLittle) => IsLittle ?
		BinaryPrimitives.ReadUInt32LittleEndian(bytes) :
		BinaryPrimitives.ReadUInt32BigEndian(bytes);

	private static PictureSize? Heif(ReadOnlySpan<byte> picture) {
		var Header = picture[..Math.Min(picture.Length, HeifSearch)];
		PictureSize? Natural = null;

		foreach (var Start in Boxes(Header, "ispe"u8)) {
			// Matches come in rising order, so once one would run past the end, every later one
			// would too.
			if (Start + 12 > Header.Length)
				break;

			var Size = new PictureSize(
				BinaryPrimitives.ReadInt32BigEndian(Header[(Start + 4)..]),
				BinaryPrimitives.ReadInt32BigEndian(Header[(Start + 8)..]));
			// When there are several ispe boxes, the one with the largest area wins; on a tie the
			// first one found is kept.
			if (Natural is { } Current && (long)Size.Width * Size.Height <= (long)Current.Width * Current.Height)
				continue;

			Natural = Size;
		}

		var Rotations = Boxes(Header, "irot"u8);
		// Only the first irot is used. An odd angle value means 90 or 270 degrees.
		var TurnedBy90 = Rotations is { Count: >= 1 } &&
			Rotations[0] < Header.Length &&
			(Header[Rotations[0]] & 1) == 1;

		if (TurnedBy90 && Natural is { } Largest)
			return new PictureSize(Largest.Height, Largest.Width);

		return Natural;
	}

	// HEIF stores box properties without alignment, so the expected
	// byte pattern gives the value start on each possible candidate.
	private static List<int> Boxes(ReadOnlySpan<byte> header, ReadOnlySpan<byte> type) {
		var Values = new List<int>();
		var Start = 0;

		while (true) {
			var Index = header[Start..].IndexOf(type);
			if (Index < 0) break;

			Values.Add(Start + Index + type.Length);
			Start += Index + type.Length;
		}

		return Values;
	}
}
