/*
 * Builds one self-contained HTML slideshow file from a list of photos. For each ImageFile,
 * CreateSlide makes a resized JPEG and a thumbnail, loads the photo's non-deleted faces, and turns
 * them into a caption and percentage face boxes. A photo that fails becomes a placeholder slide
 * instead of stopping the run. The slides are serialized to JSON, embedded by BuildHtml as a
 * script constant, and written to the output path. Images travel as base64 data URIs, so the page
 * needs no other files; its script handles cross-fading, autoplay, the thumbnail strip and
 * face-box display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nordetia.Core.Imaging;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Imaging;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Export
{
public class PhotoHtmlSlideshowService : ServiceBase, IPhotoHtmlSlideshowService
{
    /// <summary>
    /// Size bounds and quality passed to PhotoHtmlJpegPreview.CreatePair for the main slide image.
    /// </summary>
    private const int SlideMaxWidth = 1600;
    private const int SlideMaxHeight = 1200;
    private const long SlideJpegQuality = 82L;

    /// <summary>
    /// Bounds and quality for the thumbnail, which only feeds the film strip, where CSS draws it
    /// 84px high.
    /// </summary>
    private const int ThumbMaxWidth = 160;
    private const int ThumbMaxHeight = 120;
    private const long ThumbJpegQuality = 60L;

    private readonly IFaceService faceService;
    private readonly IImageFileUtilities imageFileUtilities;

    public PhotoHtmlSlideshowService(IFaceService faceService, IImageFileUtilities imageFileUtilities) : base("PhotoHtmlSlideshowService")
    {
        this.faceService = faceService;
        this.imageFileUtilities = imageFileUtilities;
    }

    public async Task GenerateSlideshowAsync(IReadOnlyList<ImageFile> imageFiles, string outputFilePath)
    {
        if (imageFiles == null)
            throw new ArgumentNullException(nameof(imageFiles));

        if (string.IsNullOrWhiteSpace(outputFilePath))
            throw new ArgumentException("Output path is required.", nameof(outputFilePath));

        Logger.Info("GenerateSlideshowAsync started for {0} photos -> {1}", imageFiles.Count, outputFilePath);

        // One slide is added per input file, in input order, whether or not it succeeds. Slide
        // indexes therefore match the input list, and the counter seeded from imageFiles.Count
        // matches the slide count.
        var slides = new List<SlideDto>(imageFiles.Count);

        for (var i = 0; i < imageFiles.Count; i++)
        {
            var imageFile = imageFiles[i];

            try
            {
                var slide = await CreateSlide(imageFile);

                slides.Add(slide);
            }
            catch (Exception ex)
            {
                // A null entry in the list makes CreateSlide throw, so the null-conditional keeps
                // this handler from throwing again.
                Logger.Error(ex, "Failed to add photo {0} to slideshow", imageFile?.Id);

                // The placeholder has empty src and thumb and null faces. WhenWritingNull leaves
                // faces out of the JSON, the page script treats a missing faces as an empty list,
                // and it shows no image for an empty src.
                slides.Add(new SlideDto
                {
                    src = string.Empty,
                    thumb = string.Empty,
                    title = imageFile?.Name ?? "Unknown file",
                    caption = $"Could not include this photo: {ex.Message}"
                });
            }
        }

        // WhenWritingNull drops null properties, such as a placeholder's faces or a face box's
        // missing name n. The script tests these by truthiness, so absent and empty behave alike.
        var json = System.Text.Json.JsonSerializer.Serialize(slides, new System.Text.Json.JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });

        var html = BuildHtml(imageFiles.Count, json);

        // Writes UTF-8 and replaces any existing file at the path.
        File.WriteAllText(outputFilePath, html, Encoding.UTF8);

        Logger.Info("Photo slideshow written to {0}", outputFilePath);
    }

    private async Task<SlideDto> CreateSlide(ImageFile imageFile)
    {
        // NordetiaImage may be null. Such photos still get a title and an image but no caption
        // details or face boxes.
        var nordetiaImage = imageFile.NordetiaImage;
        var filePath = imageFile.GetAbsoluteFilePath();
        var title = imageFile.Name ?? nordetiaImage?.Name ?? "Unknown";

        byte[] jpeg = null;
        byte[] thumb = null;

        try
        {
            // CreatePair fills both out arrays. Without a NordetiaImage the orientation defaults
            // to 1, the EXIF value for an unrotated image.
            PhotoHtmlJpegPreview.CreatePair(
                imageFileUtilities,
                filePath,
                nordetiaImage?.ExifOrientation ?? 1,
                SlideMaxWidth,
                SlideMaxHeight,
                SlideJpegQuality,
                ThumbMaxWidth,
                ThumbMaxHeight,
                ThumbJpegQuality,
                out jpeg,
                out thumb);
        }
        catch (Exception ex)
        {
            // A failed preview is only logged: jpeg and thumb stay null and ToDataUri turns them
            // into empty strings. The slide still gets its title, caption and face boxes.
            Logger.Warn(ex, "Could not create slideshow preview for '{0}'", filePath);
        }

        // Starts empty, so a photo without a NordetiaImage gets no people in its caption and no
        // boxes.
        var faces = new List<Face>();

        if (nordetiaImage != null)
        {
            // Faces marked Deleted are dropped here, so both the caption and the boxes ignore
            // them.
            faces = (await faceService.GetFacesByNordetiaImage(nordetiaImage.Id, true))
                .Where(f => !f.Deleted)
                .ToList();
        }

        return new SlideDto
        {
            src = ToDataUri(jpeg),
            thumb = ToDataUri(thumb),
            title = title,
            caption = BuildCaption(nordetiaImage, title, faces),
            faces = BuildFaceBoxes(nordetiaImage, faces)
        };
    }

    private static string ToDataUri(byte[] jpeg)
    {
        // Returns an empty string rather than null, so src and thumb are always written to the
        // JSON; the script treats the empty string as no image.
        if (jpeg == null || jpeg.Length == 0)
            return string.Empty;

        return "data:image/jpeg;base64," + Convert.ToBase64String(jpeg);
    }

    /// <summary>
    /// Caption parts are joined in this order: people, date, place, title. Parts that are empty are
    /// skipped, and with no NordetiaImage the caption is empty.
    /// </summary>
    private static string BuildCaption(NordetiaImage nordetiaImage, string fileName, List<Face> faces)
    {
        var lines = new List<string>();

        if (nordetiaImage != null)
        {
            // Each person counts once by name, ignoring case, and names are sorted. Distinct keeps
            // the first spelling seen: faces named 'Eva', 'eva' and 'Ali' give 'Ali, Eva'.
            var identified = faces
                .Where(f => f.Person != null
                    && f.Person.IdentificationStatus == PersonIdentificationStatus.Identified
                    && !string.IsNullOrWhiteSpace(f.Person.Name))
                .Select(f => f.Person.Name)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // If there are faces but none has an identified person with a name, the people part
            // reads Unidentified; with no faces it is left out.
            if (identified.Count > 0)
                lines.Add(string.Join(", ", identified));
            else if (faces.Count > 0)
                lines.Add("Unidentified");

            var dateLine = FormatImageDate(nordetiaImage);

            if (!string.IsNullOrWhiteSpace(dateLine))
                lines.Add(dateLine);

            var locationLine = FormatLocation(nordetiaImage);

            if (!string.IsNullOrWhiteSpace(locationLine))
                lines.Add(locationLine);

            // The image title is skipped when it matches the slide title ignoring case, since the
            // overlay already shows that title above the caption.
            if (!string.IsNullOrWhiteSpace(nordetiaImage.Title) &&
                !string.Equals(nordetiaImage.Title, fileName, StringComparison.OrdinalIgnoreCase))
            {
                lines.Add(nordetiaImage.Title);
            }
        }

        // Example: people 'Ali, Eva', date '2019-07' and place 'Oslo, Norway' give 'Ali, Eva  ·
        // 2019-07  ·  Oslo, Norway'.
        return string.Join("  ·  ", lines);
    }

    private static FaceBoxDto[] BuildFaceBoxes(NordetiaImage nordetiaImage, List<Face> faces)
    {
        // Percentages need a positive stored image width and height. Images without dimensions or
        // without faces get an empty array, which serializes as [].
        if (nordetiaImage == null ||
            nordetiaImage.Width <= 0 ||
            nordetiaImage.Height <= 0 ||
            faces == null ||
            faces.Count == 0)
        {
            return Array.Empty<FaceBoxDto>();
        }

        var boxes = new List<FaceBoxDto>();

        foreach (var face in faces)
        {
            // TryToPercent converts the stored face rectangle, with the image size and EXIF
            // orientation, into left, top, width and height percentages that the page applies as
            // CSS percentages of the frame. Any face it rejects gets no box.
            if (!OrientedFaceRegion.TryToPercent(
                    face.X,
                    face.Y,
                    face.Width,
                    face.Height,
                    nordetiaImage.Width,
                    nordetiaImage.Height,
                    nordetiaImage.ExifOrientation,
                    out var left,
                    out var top,
                    out var width,
                    out var height))
            {
                continue;
            }

            string name = null;

            // Only identified people with a name get a label. Otherwise n stays null and is
            // dropped from the JSON, and the script draws the box without a label.
            if (face.Person != null &&
                face.Person.IdentificationStatus == PersonIdentificationStatus.Identified &&
                !string.IsNullOrWhiteSpace(face.Person.Name))
            {
                name = face.Person.Name;
            }

            boxes.Add(new FaceBoxDto
            {
                l = Math.Round(left, 2),
                t = Math.Round(top, 2),
                w = Math.Round(width, 2),
                h = Math.Round(height, 2),
                n = name
            });
        }

        return boxes.ToArray();
    }

    private static string FormatLocation(NordetiaImage nordetiaImage)
    {
        // A LocationTitle wins over address parts. Otherwise city, region and country are trimmed
        // and joined, skipping blanks: ' Oslo ', '' and 'Norway' give 'Oslo, Norway'. Returns null
        // when nothing is left.
        if (!string.IsNullOrWhiteSpace(nordetiaImage.LocationTitle))
            return nordetiaImage.LocationTitle.Trim();

        var parts = new[]
        {
            nordetiaImage.AddressCity,
            nordetiaImage.AddressRegion,
            nordetiaImage.AddressCountry
        }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();

        return parts.Length > 0 ? string.Join(", ", parts) : null;
    }

    private static string FormatImageDate(NordetiaImage nordetiaImage)
    {
        // A missing date or DateTime's default value (January 1 of year 1) counts as no date, so
        // the caption gets no date part.
        if (nordetiaImage?.ImageDate == null || nordetiaImage.ImageDate == default(DateTime))
            return null;

        var date = nordetiaImage.ImageDate.Value;

        // Precision sets how much of the date is shown. For 2019-07-14, YearOnly gives 2019, Month
        // gives 2019-07, and any other precision gives the full date.
        switch (nordetiaImage.ImageDatePrecision)
        {
            case Nordetia.Repository.Enums.DatePrecision.YearOnly:
                return date.ToString("yyyy");

            case Nordetia.Repository.Enums.DatePrecision.Month:
                return date.ToString("yyyy-MM");

            default:
                return date.ToString("yyyy-MM-dd");
        }
    }

    /// <summary>
    /// Writes the page in order: inline CSS, the markup for stage, overlay, controls and film
    /// strip, then one script that embeds the slides and wires everything up. photoCount only seeds
    /// the counter text shown before the script runs.
    /// </summary>
    private static string BuildHtml(int photoCount, string slidesJson)
    {
        var sb = new StringBuilder();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"utf-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.AppendLine("<title>Tag That Photo — Slideshow</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(":root { --bar: rgba(10,12,16,.72); --fg: #f7fafc; --muted: #a0aec0; --accent: #63b3ed; --film-h: 112px; }");
        sb.AppendLine("* { box-sizing: border-box; }");
        sb.AppendLine("html, body { margin: 0; height: 100%; background: #0b0e13; color: var(--fg); font-family: 'Segoe UI', Tahoma, sans-serif; overflow: hidden; }");
        // The stage ends --film-h above the bottom, so the film strip never covers the photo;
        // placeFrame fits slides into this box.
        sb.AppendLine("#stage { position: fixed; inset: 0 0 var(--film-h) 0; background: #000; }");
        // Both frames are absolutely positioned and fade through opacity. .visible shows a frame,
        // and .zoom runs the slow scale-up for the --hold time the script sets per slide.
        sb.AppendLine(".slide { position: absolute; opacity: 0; transition: opacity .7s ease; transform-origin: center center; }");
        sb.AppendLine(".slide img { width: 100%; height: 100%; display: block; }");
        sb.AppendLine(".slide.visible { opacity: 1; }");
        sb.AppendLine(".slide.zoom { animation: kenburns var(--hold, 5s) ease-out forwards; }");
        sb.AppendLine("@keyframes kenburns { from { transform: scale(1); } to { transform: scale(1.06); } }");
        sb.AppendLine("#overlay { position: fixed; left: 0; right: 0; bottom: var(--film-h); padding: 28px 28px 72px; background: linear-gradient(transparent, rgba(0,0,0,.72)); pointer-events: none; }");
        sb.AppendLine("#title { font-size: 18px; font-weight: 600; margin: 0 0 6px; text-shadow: 0 1px 8px #000; }");
        sb.AppendLine("#caption { font-size: 15px; color: #e2e8f0; margin: 0; text-shadow: 0 1px 8px #000; }");
        sb.AppendLine("#counter { position: fixed; top: 18px; right: 22px; font-size: 14px; color: var(--muted); background: var(--bar); padding: 6px 12px; border-radius: 999px; }");
        sb.AppendLine("#controls { position: fixed; left: 50%; bottom: calc(var(--film-h) + 12px); transform: translateX(-50%); display: flex; gap: 8px; align-items: center; background: var(--bar); padding: 8px 10px; border-radius: 999px; backdrop-filter: blur(8px); z-index: 2; }");
        sb.AppendLine("#controls button, #controls select { background: transparent; color: var(--fg); border: 0; min-width: 40px; height: 36px; border-radius: 18px; cursor: pointer; font-size: 16px; }");
        sb.AppendLine("#controls button:hover { background: rgba(255,255,255,.12); }");
        sb.AppendLine("#controls select { font-size: 13px; padding: 0 8px; color: var(--muted); }");
        sb.AppendLine("#empty { position: fixed; inset: 0; display: none; align-items: center; justify-content: center; color: var(--muted); font-size: 18px; }");
        sb.AppendLine("#film { position: fixed; left: 0; right: 0; bottom: 0; height: var(--film-h); display: flex; align-items: stretch; background: #11151c; border-top: 1px solid #2d3748; z-index: 3; }");
        sb.AppendLine("#film button.nav { flex: 0 0 40px; background: #1a202c; color: var(--fg); border: 0; cursor: pointer; font-size: 22px; }");
        sb.AppendLine("#film button.nav:hover { background: #2d3748; }");
        sb.AppendLine("#filmTrack { flex: 1; overflow-x: auto; overflow-y: hidden; display: flex; gap: 8px; align-items: center; padding: 10px 8px; scroll-behavior: smooth; }");
        sb.AppendLine("#filmTrack::-webkit-scrollbar { height: 8px; }");
        sb.AppendLine("#filmTrack::-webkit-scrollbar-thumb { background: #4a5568; border-radius: 4px; }");
        sb.AppendLine(".thumb { height: 84px; width: auto; max-width: 140px; object-fit: cover; border: 2px solid transparent; border-radius: 4px; cursor: pointer; flex: 0 0 auto; background: #2d3748; }");
        sb.AppendLine(".thumb:hover { border-color: #a0aec0; }");
        sb.AppendLine(".thumb.active { border-color: var(--accent); box-shadow: 0 0 0 1px var(--accent); }");
        // Face layers fill their frame and stay hidden until the body has show-faces, so toggling
        // them needs no redraw of the boxes.
        sb.AppendLine(".face-layer { position: absolute; inset: 0; display: none; pointer-events: none; }");
        sb.AppendLine("body.show-faces .face-layer { display: block; }");
        sb.AppendLine(".face-box { position: absolute; border: 2px solid #63b3ed; border-radius: 2px; box-shadow: 0 0 0 1px rgba(0,0,0,.55); }");
        sb.AppendLine(".face-box span { position: absolute; left: 0; bottom: calc(100% + 3px); max-width: 240px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; background: rgba(10,12,16,.8); color: #f7fafc; font-size: 13px; line-height: 1.2; padding: 2px 6px; border-radius: 3px; }");
        sb.AppendLine("#btnFaces.on { color: var(--accent); background: rgba(99,179,237,.2); }");
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("<div id=\"stage\">");
        // The two frames take turns: the next slide is painted into the hidden frame and faded in
        // while the shown one fades out.
        sb.AppendLine("  <div id=\"frameA\" class=\"slide\"><img alt=\"\"><div class=\"face-layer\"></div></div>");
        sb.AppendLine("  <div id=\"frameB\" class=\"slide\"><img alt=\"\"><div class=\"face-layer\"></div></div>");
        sb.AppendLine("</div>");
        // Initial text only; render rewrites it and hides it when there are no slides.
        sb.AppendLine($"<div id=\"counter\">1 / {photoCount}</div>");
        sb.AppendLine("<div id=\"overlay\"><p id=\"title\"></p><p id=\"caption\"></p></div>");
        sb.AppendLine("<div id=\"empty\">No photos in this slideshow</div>");
        sb.AppendLine("<div id=\"controls\">");
        sb.AppendLine("  <button type=\"button\" id=\"btnPrev\" title=\"Previous (Left arrow)\">&#9198;</button>");
        sb.AppendLine("  <button type=\"button\" id=\"btnPlay\" title=\"Play / Pause (Space)\">&#10074;&#10074;</button>");
        sb.AppendLine("  <button type=\"button\" id=\"btnNext\" title=\"Next (Right arrow)\">&#9197;</button>");
        // Values are milliseconds per photo, and holdMs falls back to 5000 if parsing fails. A
        // change restarts the timer, and render applies it to the zoom length of the next slide.
        sb.AppendLine("  <select id=\"speed\" title=\"Seconds per photo\">");
        sb.AppendLine("    <option value=\"3000\">3s</option>");
        sb.AppendLine("    <option value=\"5000\" selected>5s</option>");
        sb.AppendLine("    <option value=\"8000\">8s</option>");
        sb.AppendLine("    <option value=\"12000\">12s</option>");
        sb.AppendLine("  </select>");
        sb.AppendLine("  <button type=\"button\" id=\"btnFaces\" title=\"Show face boxes (B)\" aria-pressed=\"false\">&#9633;</button>");
        sb.AppendLine("  <button type=\"button\" id=\"btnFull\" title=\"Fullscreen (F)\">&#x26F6;</button>");
        sb.AppendLine("</div>");
        sb.AppendLine("<div id=\"film\">");
        sb.AppendLine("  <button type=\"button\" class=\"nav\" id=\"filmPrev\" title=\"Scroll thumbnails left\">&#8249;</button>");
        sb.AppendLine("  <div id=\"filmTrack\"></div>");
        sb.AppendLine("  <button type=\"button\" class=\"nav\" id=\"filmNext\" title=\"Scroll thumbnails right\">&#8250;</button>");
        sb.AppendLine("</div>");
        sb.AppendLine("<script>");
        // The serialized slides become a JavaScript array literal, so the script reads the DTO
        // property names exactly as serialized.
        sb.Append("const slides = ");
        sb.Append(slidesJson);
        sb.AppendLine(";");
        // render fills the incoming frame and removes the zoom class, then reads offsetWidth to
        // force a reflow so the animation restarts. It swaps which frame counts as shown and
        // updates the text, counter and film highlight. go wraps the index: with 5 slides, index 0
        // and delta -1 give (0 - 1 + 5) % 5 = 4. placeFrame fits the image inside the stage:
        // 1600x1200 on a 1000x600 stage scales by min(0.625, 0.5) = 0.5, giving 800x600 at left
        // 100px.
        sb.AppendLine(@"
let index = 0, playing = true, timer = null, showingA = true, showFaces = false;
const frameA = document.getElementById('frameA');
const frameB = document.getElementById('frameB');
const titleEl = document.getElementById('title');
const captionEl = document.getElementById('caption');
const counterEl = document.getElementById('counter');
const btnPlay = document.getElementById('btnPlay');
const btnFaces = document.getElementById('btnFaces');
const speedEl = document.getElementById('speed');
const filmTrack = document.getElementById('filmTrack');
const stage = document.getElementById('stage');
function holdMs() { return parseInt(speedEl.value, 10) || 5000; }
function incoming() { return showingA ? frameB : frameA; }
function outgoing() { return showingA ? frameA : frameB; }
function frameImg(frame) { return frame.querySelector('img'); }
function placeFrame(frame) {
  const img = frameImg(frame);
  const nw = img.naturalWidth, nh = img.naturalHeight;
  const sw = stage.clientWidth, sh = stage.clientHeight;
  if (!nw || !nh || !sw || !sh) return;
  const scale = Math.min(sw / nw, sh / nh);
  const w = nw * scale, h = nh * scale;
  frame.style.left = ((sw - w) / 2) + 'px';
  frame.style.top = ((sh - h) / 2) + 'px';
  frame.style.width = w + 'px';
  frame.style.height = h + 'px';
}
function paintFaces(frame, slide) {
  const layer = frame.querySelector('.face-layer');
  layer.innerHTML = '';
  (slide.faces || []).forEach(function (face) {
    const box = document.createElement('div');
    box.className = 'face-box';
    box.style.left = face.l + '%';
    box.style.top = face.t + '%';
    box.style.width = face.w + '%';
    box.style.height = face.h + '%';
    if (face.n) {
      const label = document.createElement('span');
      label.textContent = face.n;
      box.appendChild(label);
    }
    layer.appendChild(box);
  });
}
function setShowFaces(on) {
  showFaces = on;
  document.body.classList.toggle('show-faces', on);
  btnFaces.classList.toggle('on', on);
  btnFaces.setAttribute('aria-pressed', on ? 'true' : 'false');
  btnFaces.title = on ? 'Hide face boxes (B)' : 'Show face boxes (B)';
}
function buildFilm() {
  filmTrack.innerHTML = '';
  slides.forEach(function (slide, i) {
    const img = document.createElement('img');
    img.className = 'thumb';
    img.src = slide.thumb || slide.src || '';
    img.alt = slide.title || ('Photo ' + (i + 1));
    img.title = slide.title || '';
    img.addEventListener('click', function (e) {
      e.stopPropagation();
      jumpTo(i);
    });
    filmTrack.appendChild(img);
  });
}
function highlightFilm() {
  const thumbs = filmTrack.querySelectorAll('.thumb');
  thumbs.forEach(function (thumb, i) {
    thumb.classList.toggle('active', i === index);
  });
  const active = thumbs[index];
  if (active) active.scrollIntoView({ inline: 'center', block: 'nearest', behavior: 'smooth' });
}
function render(i, animate) {
  if (!slides.length) {
    document.getElementById('empty').style.display = 'flex';
    document.getElementById('controls').style.display = 'none';
    document.getElementById('film').style.display = 'none';
    counterEl.style.display = 'none';
    return;
  }
  const slide = slides[i];
  const nextFrame = animate ? incoming() : frameA;
  const prevFrame = animate ? outgoing() : frameB;
  const nextImg = frameImg(nextFrame);
  nextFrame.style.setProperty('--hold', (holdMs() / 1000) + 's');
  nextFrame.classList.remove('zoom');
  void nextFrame.offsetWidth;
  paintFaces(nextFrame, slide);
  nextImg.onload = function () { placeFrame(nextFrame); };
  nextImg.src = slide.src || '';
  nextImg.alt = slide.title || '';
  if (nextImg.complete) placeFrame(nextFrame);
  nextFrame.classList.add('visible');
  if (playing) nextFrame.classList.add('zoom');
  if (animate) {
    prevFrame.classList.remove('visible');
    prevFrame.classList.remove('zoom');
    showingA = !showingA;
  } else {
    frameB.classList.remove('visible');
    frameB.classList.remove('zoom');
    showingA = true;
  }
  titleEl.textContent = slide.title || '';
  captionEl.textContent = slide.caption || '';
  counterEl.textContent = (i + 1) + ' / ' + slides.length;
  highlightFilm();
}
function go(delta) {
  if (!slides.length) return;
  index = (index + delta + slides.length) % slides.length;
  render(index, true);
  restartTimer();
}
function jumpTo(i) {
  if (i === index) return;
  index = i;
  render(index, true);
  restartTimer();
}
function playPause() {
  playing = !playing;
  btnPlay.innerHTML = playing ? '&#10074;&#10074;' : '&#9654;';
  const visible = showingA ? frameA : frameB;
  if (playing) visible.classList.add('zoom'); else visible.classList.remove('zoom');
  restartTimer();
}
function restartTimer() {
  if (timer) clearInterval(timer);
  timer = null;
  if (playing && slides.length > 1) timer = setInterval(function () { go(1); }, holdMs());
}
document.getElementById('btnPrev').onclick = function () { go(-1); };
document.getElementById('btnNext').onclick = function () { go(1); };
btnPlay.onclick = playPause;
btnFaces.onclick = function () { setShowFaces(!showFaces); };
speedEl.onchange = restartTimer;
document.getElementById('btnFull').onclick = function () {
  if (!document.fullscreenElement) document.documentElement.requestFullscreen();
  else document.exitFullscreen();
};
document.getElementById('filmPrev').onclick = function () {
  filmTrack.scrollBy({ left: -Math.max(240, filmTrack.clientWidth * 0.8), behavior: 'smooth' });
};
document.getElementById('filmNext').onclick = function () {
  filmTrack.scrollBy({ left: Math.max(240, filmTrack.clientWidth * 0.8), behavior: 'smooth' });
};
filmTrack.addEventListener('wheel', function (e) {
  if (Math.abs(e.deltaY) >= Math.abs(e.deltaX)) {
    e.preventDefault();
    filmTrack.scrollLeft += e.deltaY;
  }
}, { passive: false });
document.addEventListener('keydown', function (e) {
  if (e.key === 'ArrowRight' || e.key === 'PageDown') go(1);
  else if (e.key === 'ArrowLeft' || e.key === 'PageUp') go(-1);
  else if (e.key === ' ') { e.preventDefault(); playPause(); }
  else if (e.key === 'f' || e.key === 'F') document.getElementById('btnFull').click();
  else if (e.key === 'b' || e.key === 'B') {
    const tag = e.target && e.target.tagName;
    if (tag === 'INPUT' || tag === 'SELECT' || tag === 'TEXTAREA') return;
    setShowFaces(!showFaces);
  }
  else if (e.key === 'Home') { jumpTo(0); }
  else if (e.key === 'End') { jumpTo(slides.length - 1); }
  else if (e.key === 'Escape' && document.fullscreenElement) document.exitFullscreen();
});
stage.onclick = function () { go(1); };
window.addEventListener('resize', function () {
  placeFrame(frameA);
  placeFrame(frameB);
});
document.addEventListener('fullscreenchange', function () {
  placeFrame(frameA);
  placeFrame(frameB);
});
buildFilm();
render(0, false);
restartTimer();
");
        // The script ends by building the film strip, rendering slide 0 without a fade, then
        // starting the timer. The timer runs only while playing with more than one slide, and
        // render needs the thumbnails in place to highlight the first one.
        sb.AppendLine("</script>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    /// <summary>
    /// No naming policy is set, so these lowercase names are serialized as written and the script
    /// reads them under the same names, such as slide.src. Renaming one breaks the page.
    /// </summary>
    private sealed class SlideDto
    {
        public string src { get; set; }

        public string thumb { get; set; }

        public string title { get; set; }

        public string caption { get; set; }

        public FaceBoxDto[] faces { get; set; }
    }

    /// <summary>
    /// One face's box relative to the displayed frame: l and t are the top-left corner and w and h
    /// the size, all in percent; n is the optional name label.
    /// </summary>
    private sealed class FaceBoxDto
    {
        public double l { get; set; }

        public double t { get; set; }

        public double w { get; set; }

        public double h { get; set; }

        public string n { get; set; }
    }
}
}
