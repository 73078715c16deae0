/*
 * Names the glyphs of the bundled Fluent System Icons fonts as string constants, so a view can
 * draw an icon as text. A glyph appears only when its string is rendered in the matching family:
 * top-level constants go with Regular, and those in the nested Filled class go with FilledFont.
 * Both FontFamily properties are built once, when the type is first used, from the two URI
 * constants; the URIs stay public const strings for places that need a compile-time value. Using
 * the same name in both sets gives the outline or the filled form of one icon.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace ObreZa.Foundation;

/// <summary>
/// Fluent System Icons, drawn from the bundled icon fonts: one codepoint per
/// glyph, the Regular set at the top level and the Filled set in
/// <see cref="Filled"/>.
/// </summary>
public static class Icons
{
    /// <summary>
    /// String forms of the two font URIs, which the FontFamily properties below are made from.
    /// </summary>
    public const string RegularFontUri = "avares://ObreZa/Assets/Fonts#FluentSystemIcons-Regular";
    /// <summary>
    /// The avares scheme resolves to assets embedded in the ObreZa assembly, and the part after the
    /// hash is the family name looked up in the Assets/Fonts folder. It must match the family name
    /// stored inside the font file, or the lookup finds nothing, and nothing at compile time
    /// reports it.
    /// </summary>
    public const string FilledFontUri = "avares://ObreZa/Assets/Fonts#FluentSystemIcons-Filled";

    /// <summary>The fonts the Regular and Filled codepoints render in.</summary>
    public static FontFamily Regular { get; } = new(RegularFontUri);
    /// <summary>
    /// Called FilledFont rather than Filled because the nested class below already has that name,
    /// and C# does not allow a property and a nested type with the same name in one class.
    /// </summary>
    public static FontFamily FilledFont { get; } = new(FilledFontUri);

    // Codepoints of the bundled fonts.
    public const string SelectObject = "\uF698"; // SelectObject_24_Regular.svg
    /// <summary>
    /// The trailing comment names the source glyph. The value is the text a control must show with
    /// its FontFamily set to Regular; the same text in any other font draws a different glyph or
    /// none.
    /// </summary>
    public const string Desktop      = "\uF35A"; // DesktopMac_24_Regular.svg
    public const string Window       = "\uEE5E"; // Window_24_Regular.svg
    public const string ArrowDown    = "\uF149"; // ChevronDown_24_Filled.svg
    public const string TextFont     = "\uF7E5"; // TextFont_24_Regular.svg
    public const string Video        = "\uF84D"; // Video_24_Regular.svg
    public const string Copy         = "\uF32C"; // Copy_24_Regular.svg
    public const string Save         = "\uF680"; // Save_24_Regular.svg
    public const string SaveAs       = "\uEA49"; // SaveAs_24_Regular.svg
    public const string Share        = "\uF6B0"; // Share_24_Regular.svg
    public const string Edit         = "\uF3DE"; // Edit_24_Regular.svg
    public const string Pin          = "\uF602"; // Pin_24_Regular.svg
    public const string Dismiss      = "\uF36A"; // Dismiss_24_Regular.svg
    public const string Play         = "\uF606"; // Play_24_Regular.svg
    public const string Pause        = "\uF5A2"; // Pause_24_Regular.svg
    public const string Stop         = "\uF72B"; // Stop_24_Regular.svg
    public const string Record       = "\uF662"; // RecordStop_24_Regular.svg
    public const string Settings     = "\uF6AA"; // Settings_24_Regular.svg
    public const string Info         = "\uF4A4"; // Info_24_Regular.svg
    public const string Warning      = "\uF86A"; // Warning_24_Regular.svg
    public const string ErrorCircle  = "\uF3F2"; // ErrorCircle_24_Regular.svg
    public const string Checkmark    = "\uF295"; // Checkmark_24_Regular.svg
    public const string CheckmarkCircle = "\uF299"; // CheckmarkCircle_24_Regular.svg
    public const string Link         = "\uF4E5"; // Link_24_Regular.svg
    public const string QrCode       = "\uF635"; // QrCode_24_Regular.svg
    public const string Camera       = "\uF255"; // Camera_24_Regular.svg
    public const string Mic          = "\uE7FA"; // Mic_24_Regular.svg
    public const string MicOff       = "\uF541"; // MicOff_24_Regular.svg
    public const string Speaker      = "\uEB43"; // Speaker1_24_Regular.svg
    public const string SpeakerOff   = "\uF706"; // Speaker0_24_Regular.svg
    public const string Cursor       = "\uE444"; // Cursor_24_Regular.svg
    public const string CursorClick  = "\uE446"; // CursorClick_24_Regular.svg
    public const string Keyboard     = "\uF4B9"; // Keyboard_24_Regular.svg
    /// <summary>
    /// SlideTransition has no counterpart in Icons.Filled, so only the Regular form of this icon
    /// can be drawn.
    /// </summary>
    public const string SlideTransition = "\uEB2B"; // SlideTransition_24_Regular.svg
    public const string Timer        = "\uF827"; // Timer_24_Regular.svg
    public const string Delete       = "\uF34D"; // Delete_24_Regular.svg
    public const string ArrowUndo    = "\uF19A"; // ArrowUndo_24_Regular.svg
    public const string ArrowRedo    = "\uF16F"; // ArrowRedo_24_Regular.svg
    public const string Crop         = "\uF331"; // Crop_24_Regular.svg
    public const string Rectangle    = "\uEA0A"; // RectangleLandscape_24_Regular.svg
    public const string Circle       = "\uF2BC"; // Circle_24_Regular.svg
    /// <summary>
    /// Unlike most entries, this is two UTF-16 chars: a surrogate pair that forms one codepoint
    /// beyond the Basic Multilingual Plane. Its Length is 2, so code that takes an icon's first
    /// char, or assumes one char per glyph, would split it into an unpaired surrogate.
    /// </summary>
    public const string Line         = "\uDB80\uDEB8"; // Line_24_Regular.svg
    public const string ArrowUpRight = "\uF1A3"; // DrawArrowUpRight_24_Regular.svg
    public const string Text         = "\uED64"; // TextAa_24_Regular.svg
    public const string Blur         = "\uF8FB"; // BlurSquare_24_Regular.svg
    public const string Pixelate     = "\uF463"; // Pixelate_24_Regular.svg
    public const string NumberCircle = "\uE886"; // NumberCircle1_24_Regular.svg
    public const string Highlight    = "\uF47D"; // Highlight_24_Regular.svg
    public const string Pen          = "\uE8D8"; // Pen_24_Regular.svg
    public const string Spotlight    = "\uF4D7"; // FlashlightOn_24_Regular.svg
    public const string Color        = "\uF2F6"; // ColorLine_24_Regular.svg
    public const string Image        = "\uF489"; // Image_24_Regular.svg
    public const string ImageEdit    = "\uF494"; // ImageEdit_24_Regular.svg
    public const string Folder       = "\uF419"; // Folder_24_Regular.svg
    public const string FolderOpen   = "\uF42F"; // FolderOpen_24_Regular.svg
    public const string Open         = "\uF583"; // Open_24_Regular.svg
    public const string Search       = "\uF690"; // Search_24_Regular.svg
    public const string ZoomIn       = "\uF8C5"; // ZoomIn_24_Regular.svg
    public const string ZoomOut      = "\uF8C7"; // ZoomOut_24_Regular.svg
    public const string ChevronDown  = "\uF2A4"; // ChevronDown_24_Regular.svg
    public const string ChevronRight = "\uF2B1"; // ChevronRight_24_Regular.svg
    public const string ChevronLeft  = "\uF2AB"; // ChevronLeft_24_Regular.svg
    public const string Add          = "\uF10A"; // Add_24_Regular.svg
    public const string Subtract     = "\uEBD1"; // Subtract_24_Regular.svg
    public const string More         = "\uE825"; // MoreHorizontal_24_Regular.svg
    public const string Globe        = "\uF45B"; // Globe_24_Regular.svg
    public const string Shield       = "\uF6BF"; // Shield_24_Regular.svg
    public const string LockClosed   = "\uE790"; // LockClosed_24_Regular.svg
    public const string Eye          = "\uE5F3"; // Eye_24_Regular.svg
    public const string EyeOff       = "\uE5F6"; // EyeOff_24_Regular.svg
    public const string Gif          = "\uF454"; // Gif_24_Regular.svg
    public const string Scissors     = "\uF33B"; // Scissors_24_Regular.svg
    public const string ArrowReset   = "\uF1A0"; // ArrowReset_24_Regular.svg
    public const string ArrowSync    = "\uF191"; // ArrowSync_24_Regular.svg
    public const string Mail         = "\uF507"; // Mail_24_Regular.svg
    public const string Document     = "\uF379"; // Document_Checkmark_24_Regular.svg
    public const string Screenshot   = "\uF68E"; // Screenshot_24_Regular.svg
    /// <summary>
    /// Translate has no Filled counterpart either; a filled variant of it will not compile.
    /// </summary>
    public const string Translate    = "\uF834"; // Translate_24_Regular.svg
    public const string Apps         = "\uF134"; // Apps_24_Regular.svg
    public const string Opacity      = "\uF2BE"; // Opacity_24_Regular.svg
    public const string Resize       = "\uEA13"; // Resize_24_Regular.svg
    public const string ArrowMaximize = "\uF160"; // ArrowMaximizeVertical_24_Regular.svg
    public const string Drag         = "\uF3C1"; // Drag_24_Regular.svg
    public const string Hand         = "\uE6DC"; // Hand_24_Regular.svg
    public const string Paintbrush   = "\uF593"; // Paint_brush_24_Regular.svg
    /// <summary>
    /// Also a surrogate pair, so it is one glyph held in two chars.
    /// </summary>
    public const string Shadow       = "\uDB82\uDE89"; // Shadow_24_Regular.svg
    public const string Background   = "\uE726"; // Background_24_Regular.svg
    public const string Ratio        = "\uF70B"; // AspectRatioViewSource_24_Regular.svg
    public const string Bell         = "\uF115"; // Alert_24_Regular.svg
    public const string History      = "\uF47F"; // History_24_Regular.svg
    public const string Star         = "\uF710"; // Star_24_Regular.svg
    public const string Heart        = "\uF47A"; // Heart_24_Regular.svg
    public const string Code         = "\uF2F0"; // Code_24_Regular.svg
    public const string Person       = "\uF5BE"; // Person_24_Regular.svg
    public const string Power        = "\uF60F"; // Power_24_Regular.svg
    public const string Lightbulb    = "\uF4DB"; // Lightbulb_24_Regular.svg
    /// <summary>
    /// From here to the end of the list, Filled carries only RecordStop, DismissCircle and
    /// SubtractCircle. Any other name below exists only in the Regular set, so writing Icons.Filled
    /// with it fails to compile.
    /// </summary>
    public const string Clipboard    = "\uF2CA"; // ClipboardTask_24_Regular.svg
    public const string Braces       = "\uE1D6"; // Braces_24_Regular.svg
    public const string PinOff       = "\uF604"; // PinOff_24_Regular.svg
    public const string TextDescription  = "\uF7CC"; // TextDescription_24_Regular.svg
    public const string DocumentCopy = "\uF381"; // DocumentCopy_24_Regular.svg
    public const string Archive      = "\uF13A"; // Archive_24_Regular.svg
    public const string Clock        = "\uF2DE"; // Clock_24_Regular.svg
    /// <summary>
    /// Another surrogate pair: one glyph, two chars, Length 2.
    /// </summary>
    public const string HardDrive    = "\uDB80\uDF06"; // HardDrive_24_Regular.svg
    public const string Cloud        = "\uF2E5"; // Cloud_24_Regular.svg
    public const string Gauge        = "\uF4C8"; // Gauge_24_Regular.svg
    public const string Wrench       = "\uF8C1"; // Wrench_24_Regular.svg
    public const string Toolbox      = "\uF82F"; // Toolbox_24_Regular.svg
    public const string ArrowUpload  = "\uF1A5"; // ArrowUpload_24_Regular.svg
    public const string ArrowDownload = "\uF151"; // ArrowDownload_24_Regular.svg
    public const string RecordStop   = "\uF75B"; // RecordStop_24_Regular.svg
    public const string Key          = "\uF4B7"; // Key_24_Regular.svg
    public const string DismissCircle = "\uF36E"; // DismissCircle_24_Regular.svg
    public const string SubtractCircle = "\uF7B1"; // SubtractCircle_24_Regular.svg
    public const string FolderSync   = "\uE665"; // FolderSync_24_Regular.svg
    public const string ArrowSwap    = "\uF18E"; // ArrowSwap_24_Regular.svg
    public const string DocumentText = "\uE558"; // DocumentText_24_Regular.svg
    /// <summary>
    /// Surrogate pair as well, so it has to be kept whole when the string is sliced or measured.
    /// </summary>
    public const string Calendar     = "\uDB80\uDE85"; // Calendar_24_Regular.svg
    public const string PlugConnected = "\uE99A"; // PlugConnected_24_Regular.svg
    public const string ArrowRight   = "\uF182"; // ArrowRight_24_Regular.svg
    public const string ArrowClockwise = "\uF13E"; // ArrowClockwise_24_Regular.svg
    public const string QuestionCircle = "\uF63E"; // QuestionCircle_24_Regular.svg
    public const string List         = "\uF4EE"; // List_24_Regular.svg
    public const string DocumentAdd  = "\uE4DC"; // DocumentAdd_24_Regular.svg
    public const string FolderAdd    = "\uF41D"; // FolderAdd_24_Regular.svg
    public const string DocumentError = "\uF38C"; // DocumentError_24_Regular.svg
    public const string ClipboardTaskList = "\uE362"; // ClipboardTaskList_24_Regular.svg
    public const string TextBulletList = "\uECDA"; // TextBulletList_24_Regular.svg
    public const string TextBold     = "\uF7A5"; // TextBold_24_Regular.svg
    public const string TextItalic   = "\uF7F5"; // TextItalic_24_Regular.svg
    public const string TextUnderline = "\uF80B"; // TextUnderline_24_Regular.svg
    public const string TextNumberList = "\uF7FA"; // TextNumberListLtr_24_Regular.svg
    public const string ImageAdd     = "\uF48C"; // ImageAdd_24_Regular.svg
    public const string TextClearFormatting = "\uF7BD"; // TextClearFormatting_24_Regular.svg

    /// <summary>The Filled set's codepoints, rendered in <see cref="FilledFont"/>.</summary>
    public static class Filled
    {
        /// <summary>
        /// These constants mirror the top-level names. Switching an icon between its outline and
        /// filled form means changing both the Icons.Filled prefix and the FontFamily to
        /// FilledFont; changing only one pairs a codepoint from one set with the other set's font.
        /// </summary>
        public const string SelectObject = "\uF6A1";
        /// <summary>
        /// Same value as the Regular Desktop. The two still draw as their own forms, because each
        /// font maps the codepoint to its own glyph, so the choice of font alone decides which one
        /// appears.
        /// </summary>
        public const string Desktop      = "\uF35A";
        public const string Window       = "\uEE5E";
        public const string ArrowDown    = "\uF149";
        public const string TextFont     = "\uF7FD";
        public const string Video        = "\uF865";
        public const string Copy         = "\uF32C";
        public const string Save         = "\uF68A";
        public const string SaveAs       = "\uEA51";
        public const string Share        = "\uF6B9";
        public const string Edit         = "\uF3DD";
        public const string Pin          = "\uF60C";
        public const string Dismiss      = "\uF36A";
        public const string Play         = "\uF610";
        public const string Pause        = "\uF5AC";
        public const string Stop         = "\uF743";
        public const string Record       = "\uF66C";
        public const string Settings     = "\uF6B3";
        public const string Info         = "\uF4AB";
        public const string Warning      = "\uF882";
        public const string ErrorCircle  = "\uF3F1";
        public const string Checkmark    = "\uF295";
        public const string CheckmarkCircle = "\uF299";
        public const string Link         = "\uF4EF";
        public const string QrCode       = "\uF63F";
        public const string Camera       = "\uF255";
        public const string Mic          = "\uE808";
        public const string MicOff       = "\uF54B";
        public const string Speaker      = "\uEB4C";
        public const string SpeakerOff   = "\uF70F";
        public const string Cursor       = "\uE450";
        public const string CursorClick  = "\uE452";
        public const string Keyboard     = "\uF4C3";
        public const string Timer        = "\uF840";
        public const string Delete       = "\uF34D";
        public const string ArrowUndo    = "\uF19A";
        public const string ArrowRedo    = "\uF16F";
        public const string Crop         = "\uF331";
        public const string Rectangle    = "\uEA12";
        public const string Circle       = "\uF2BC";
        /// <summary>
        /// A surrogate pair with a value different from the Regular Line, so the two sets cannot
        /// share this string.
        /// </summary>
        public const string Line         = "\uDB80\uDECB";
        public const string ArrowUpRight = "\uF1A3";
        public const string Text         = "\uED64";
        public const string Blur         = "\uE164";
        public const string Pixelate     = "\uF467";
        public const string NumberCircle = "\uE894";
        public const string Highlight    = "\uF481";
        public const string Pen          = "\uE8EA";
        public const string Spotlight    = "\uF4E1";
        public const string Color        = "\uF2F6";
        public const string Image        = "\uF490";
        public const string ImageEdit    = "\uF49B";
        public const string Folder       = "\uF41D";
        public const string FolderOpen   = "\uF433";
        public const string Open         = "\uF58D";
        public const string Search       = "\uF69A";
        public const string ZoomIn       = "\uF8DD";
        public const string ZoomOut      = "\uF8DF";
        public const string ChevronDown  = "\uF2A4";
        public const string ChevronRight = "\uF2B1";
        public const string ChevronLeft  = "\uF2AB";
        public const string Add          = "\uF10A";
        public const string Subtract     = "\uEBCB";
        public const string More         = "\uE833";
        public const string Globe        = "\uF45F";
        public const string Shield       = "\uF6C8";
        public const string LockClosed   = "\uE79E";
        public const string Eye          = "\uE600";
        public const string EyeOff       = "\uE603";
        public const string Gif          = "\uF458";
        public const string Scissors     = "\uF33B";
        public const string ArrowReset   = "\uF1A0";
        public const string ArrowSync    = "\uF191";
        public const string Mail         = "\uF511";
        public const string Document     = "\uF379";
        public const string Screenshot   = "\uF698";
        public const string Apps         = "\uF134";
        public const string Opacity      = "\uF2BE";
        public const string Resize       = "\uEA1B";
        public const string ArrowMaximize = "\uF160";
        public const string Drag         = "\uF3C1";
        public const string Hand         = "\uE6E9";
        public const string Paintbrush   = "\uF59D";
        /// <summary>
        /// Surrogate pair: one glyph in two chars, distinct from the Regular Shadow value.
        /// </summary>
        public const string Shadow       = "\uDB82\uDF05";
        public const string Background   = "\uE733";
        public const string Ratio        = "\uF714";
        public const string Bell         = "\uF115";
        public const string History      = "\uF486";
        public const string Star         = "\uF719";
        public const string Heart        = "\uF47E";
        public const string Code         = "\uF2F0";
        public const string Person       = "\uF5C8";
        public const string Power        = "\uF619";
        public const string Lightbulb    = "\uF4E5";
        /// <summary>
        /// The Filled list follows the Regular order up to Lightbulb, then adds only these three of
        /// the later Regular names, in a different order.
        /// </summary>
        public const string DismissCircle = "\uF36E";
        public const string RecordStop   = "\uF773";
        public const string SubtractCircle = "\uF7C9";
    }
}
