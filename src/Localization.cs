/*
 * Supplies the English and Polish text for the UI, along with a few small helper types for the
 * viewport and the property grid. L.T takes an English string and returns it unchanged, unless the
 * static Polish flag is set and the PL table holds a translation for it. The keys HELP and ABOUT
 * stand for the long help and about texts. F, Name, Parts and Tris all build their results on T.
 * The LCat, LName, LDesc, LEnum and LBool attribute and converter types send property-grid
 * captions, enum values and boolean values through the same lookup. The remaining types are a
 * viewport drag handle, an undo entry, a message filter that swallows one Alt key-up, and a
 * converter that lists installed font names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TeldeTec;

// ============================================================================
//  TeldeTec  v4  -  simple, fun 3d building studio for Windows.
//
//  Controls
//    Right-drag   look around          WASD       fly (Q/E down/up, Shift slow)
//    Mouse wheel  zoom toward cursor   Mid-drag   pan
//    F            focus selection      Home       reset camera
//    1 Place      2 Move   3 Scale   4 Rotate   5 Paint   Esc = no tool
//    Click selects, Ctrl+click adds   drag on empty space = box select
//    Ctrl+A       select all           Arrows/Page nudge
//    Ctrl+Z/Y     undo/redo            Ctrl+C/V copy/paste
//    Ctrl+D       duplicate   Del      delete
//    Ctrl+R       rotate 90deg   Ctrl+T tilt 90deg   Ctrl+L lock   Ctrl+G drop
//    Scale: hold Ctrl = both sides, hold Alt = all directions
//    Ctrl+S/O/N   save/open/new     Ctrl+I import, Ctrl+E export
//    Drop files   open or import them
// ============================================================================

// ---------------- localization ----------------
// Two languages: English (default) and Polish. English doubles as the lookup
// key, so adding a new string is one entry in the PL dictionary below and an
// untranslated entry simply shows the English text.
public static class L
{
    /// <summary>
    /// Every member below reads this shared switch on each call, and nothing here caches a
    /// translated result, so setting it changes the result of the next call to T, F, Culture, Parts
    /// or Tris. As a static bool it starts out false, which means English.
    /// </summary>
    public static bool Polish;
    /// <summary>
    /// T returns this text for the key HELP through its fallback switch, which runs only after the
    /// PL lookup is skipped or fails. Because PL defines HELP itself, that in practice means Polish
    /// is false. This is a separate literal from HelpPl, so a change to the shortcuts listed here
    /// needs the matching change there.
    /// </summary>
    const string HelpEn =
"CAMERA\n" +
"  Right mouse drag — look around\n" +
"  W A S D — fly    (Q / E = down / up, Shift = slow)\n" +
"  Mouse wheel — zoom toward the cursor\n" +
"  Middle mouse drag — pan\n" +
"  F / Home — focus selection / reset camera\n\n" +
"TOOLS  (press the same key again to unequip)\n" +
"  1 Place   2 Move   3 Scale   4 Rotate   5 Paint   Esc = no tool\n" +
"  Scale + Ctrl = grow both sides     Scale + Alt = grow in all directions\n\n" +
"SELECTION\n" +
"  Click = select,  Ctrl+Click = add / remove\n" +
"  Drag on empty space = box select (Ctrl+drag adds),  Ctrl+A = select all\n" +
"  Arrow keys = nudge,  PageUp / PageDown = nudge up / down\n\n" +
"EDIT\n" +
"  Ctrl+Z / Ctrl+Y — undo / redo  (or click a step in History)\n" +
"  Ctrl+C / Ctrl+V — copy / paste     Ctrl+D — duplicate     Del — delete\n" +
"  Ctrl+R / Ctrl+T — rotate / tilt 90°     Ctrl+L — lock     Ctrl+G — drop to ground\n\n" +
"MATERIALS, CURVES & TEXT\n" +
"  Pick one of 28 materials from the toolbar (grouped by type).\n" +
"  Round corners, Bend, Twist and Taper are in Properties → Curves.\n" +
"  Text signs have their own font, size, color, bold and italic settings.\n\n" +
"FILES\n" +
"  Ctrl+S save   Ctrl+Shift+S save as   Ctrl+O open   Ctrl+N new\n" +
"  Ctrl+I import (VALNEVO, OBJ, STL, GLB/glTF, PLY)   Ctrl+E export   F12 screenshot\n" +
"  Drag files onto the window to open or import them. Autosave runs every minute.\n\n" +
"VIEW\n" +
"  G grid   Z wireframe   Tab side panel   View → Theme / Language / Shadows";

    /// <summary>
    /// Polish counterpart of HelpEn; T reaches it only through the HELP entry in PL, when Polish is
    /// true.
    /// </summary>
    const string HelpPl =
"KAMERA\n" +
"  Przeciąganie prawym przyciskiem — rozglądanie się\n" +
"  W A S D — latanie    (Q / E = w dół / w górę, Shift = wolniej)\n" +
"  Kółko myszy — przybliżanie w stronę kursora\n" +
"  Przeciąganie środkowym przyciskiem — przesuwanie widoku\n" +
"  F / Home — pokaż zaznaczenie / resetuj kamerę\n\n" +
"NARZĘDZIA  (naciśnij ten sam klawisz ponownie, aby odłożyć narzędzie)\n" +
"  1 Umieść   2 Przesuń   3 Skaluj   4 Obróć   5 Maluj   Esc = bez narzędzia\n" +
"  Skalowanie + Ctrl = w obie strony     Skalowanie + Alt = we wszystkich kierunkach\n\n" +
"ZAZNACZANIE\n" +
"  Kliknięcie = zaznacz,  Ctrl+kliknięcie = dodaj / usuń z zaznaczenia\n" +
"  Przeciąganie po pustym miejscu = zaznaczanie prostokątem (Ctrl dodaje),  Ctrl+A = zaznacz wszystko\n" +
"  Strzałki = drobne przesunięcie,  PageUp / PageDown = w górę / w dół\n\n" +
"EDYCJA\n" +
"  Ctrl+Z / Ctrl+Y — cofnij / ponów  (albo kliknij krok w Historii)\n" +
"  Ctrl+C / Ctrl+V — kopiuj / wklej     Ctrl+D — duplikuj     Del — usuń\n" +
"  Ctrl+R / Ctrl+T — obróć / przechyl o 90°     Ctrl+L — zablokuj     Ctrl+G — opuść na ziemię\n\n" +
"MATERIAŁY, KRZYWIZNY I TEKST\n" +
"  Wybierz jeden z 28 materiałów na pasku narzędzi (pogrupowane według rodzaju).\n" +
"  Zaokrąglenie narożników, wygięcie, skręcenie i zwężenie znajdziesz w Właściwości → Krzywizny.\n" +
"  Napisy mają własne ustawienia czcionki, rozmiaru, koloru, pogrubienia i kursywy.\n\n" +
"PLIKI\n" +
"  Ctrl+S zapisz   Ctrl+Shift+S zapisz jako   Ctrl+O otwórz   Ctrl+N nowy\n" +
"  Ctrl+I importuj (VALNEVO, OBJ, STL, GLB/glTF, PLY)   Ctrl+E eksportuj   F12 zrzut ekranu\n" +
"  Przeciągnij pliki na okno, aby je otworzyć lub zaimportować. Autozapis działa co minutę.\n\n" +
"WIDOK\n" +
"  G siatka   Z szkielet   Tab panel boczny   Widok → Motyw / Język / Cienie";

    /// <summary>
    /// T returns this text for the key ABOUT through its fallback switch, which in practice means
    /// Polish is false.
    /// </summary>
    const string AboutEn =
"TeldeTec 4.0\n" +
"A simple, fast 3D building studio for Windows.\n\n" +
"13 shapes, 28 textured materials, curves (round, bend, twist, taper),\n" +
"text signs, imported models, shadows, dark & light themes.\n" +
"Import / export: VALNEVO, OBJ, STL, GLB/glTF, PLY.\n\n" +
"Made by Sam Example.";

    /// <summary>
    /// Polish about text; T reaches it only through the ABOUT entry in PL.
    /// </summary>
    const string AboutPl =
"TeldeTec 4.0\n" +
"Proste i szybkie studio do budowania w 3D dla Windows.\n\n" +
"13 kształtów, 28 materiałów z teksturami, krzywizny (zaokrąglenie, wygięcie, skręcenie, zwężenie),\n" +
"napisy, importowane modele, cienie, motyw ciemny i jasny.\n" +
"Import / eksport: VALNEVO, OBJ, STL, GLB/glTF, PLY.\n\n" +
"Autor: Sam Example.";

    // number formatting follows the chosen language
    public static CultureInfo Culture => Polish ? CultureInfo.GetCultureInfo("pl-PL") : CultureInfo.InvariantCulture;

    /// <summary>
    /// Keys are the exact English strings that callers pass to T, compared with the default
    /// case-sensitive ordinal comparer. Ellipses, degree signs, newlines and the spaced middle dots
    /// must match character for character, or the English text shows through. Pretty's outputs,
    /// such as Corner Wedge, Length (X) and Stone &amp; building, must also appear here for Name to
    /// translate them. Index initializers assign through the setter, so a repeated key keeps its
    /// last value instead of throwing.
    /// </summary>
    static readonly Dictionary<string, string> PL = new()
    {
        // menus & dialogs
        ["HELP"]                  = HelpPl,
        ["ABOUT"]                 = AboutPl,
        ["File"] = "Plik", ["Edit"] = "Edycja", ["View"] = "Widok", ["Insert"] = "Wstaw", ["Help"] = "Pomoc",
        ["New"] = "Nowy", ["Open..."] = "Otwórz...", ["Open Recent"] = "Ostatnio otwierane",
        ["Save"] = "Zapisz", ["Save As..."] = "Zapisz jako...", ["Import model..."] = "Importuj model...",
        ["Export..."] = "Eksportuj...", ["Export selection only"] = "Eksportuj tylko zaznaczenie",
        ["Screenshot (PNG)..."] = "Zrzut ekranu (PNG)...", ["Exit"] = "Zakończ", ["(none yet)"] = "(jeszcze nic)",
        ["Undo"] = "Cofnij", ["Redo"] = "Ponów", ["Copy"] = "Kopiuj", ["Paste"] = "Wklej", ["Duplicate"] = "Duplikuj",
        ["Delete"] = "Usuń", ["Select All"] = "Zaznacz wszystko", ["Deselect"] = "Odznacz",
        ["Rotate 90° (Y)"] = "Obróć o 90° (Y)", ["Tilt 90° (X)"] = "Przechyl o 90° (X)", ["Lock / Unlock"] = "Zablokuj / odblokuj",
        ["Drop to ground"] = "Opuść na ziemię", ["Reset curves"] = "Usuń krzywizny", ["Theme"] = "Motyw", ["Dark"] = "Ciemny",
        ["Light"] = "Jasny", ["Language"] = "Język", ["Show grid"] = "Pokaż siatkę", ["Shadows"] = "Cienie",
        ["Wireframe"] = "Szkielet (siatka krawędzi)", ["Side panel"] = "Panel boczny",
        ["Focus selection"] = "Pokaż zaznaczenie", ["Reset camera"] = "Resetuj kamerę", ["Sample house"] = "Przykładowy dom",
        ["Model from file..."] = "Model z pliku...", ["Controls & shortcuts"] = "Sterowanie i skróty",
        ["About TeldeTec"] = "O programie TeldeTec",

        // status bar hints & misc
        ["Ctrl"] = "Ctrl", ["Shift"] = "Shift", ["Select"] = "Zaznacz", ["Place"] = "Umieść", ["Move"] = "Przesuń",
        ["Scale"] = "Skaluj", ["Rotate"] = "Obróć", ["Paint"] = "Maluj",
        ["No tool / unequip  [Esc, or press the tool key again]"] = "Bez narzędzia  [Esc albo ponownie klawisz narzędzia]",
        ["Place parts"] = "Umieszczanie części", ["Ctrl = both sides   ·   Alt = all directions"] = "Ctrl = w obie strony   ·   Alt = we wszystkich kierunkach",
        ["Paint parts with the current color & material"] = "Malowanie części bieżącym kolorem i materiałem", ["equips Place"] = "włącza Umieść",
        ["Color"] = "Kolor", ["Color for new parts (also paints the selection)"] = "Kolor nowych części (maluje też zaznaczenie)",
        ["Custom..."] = "Własny...", ["Material"] = "Materiał", ["Material for new parts (also applies to the selection)"] = "Materiał nowych części (stosowany też do zaznaczenia)",
        ["Use the material's own color"] = "Używaj naturalnego koloru materiału", ["Grid"] = "Siatka",
        ["Snap step for place / move / scale"] = "Krok przyciągania przy umieszczaniu / przesuwaniu / skalowaniu", ["Off (free)"] = "Wył. (swobodnie)",
        ["Off"] = "Wył.", ["Rot"] = "Obrót", ["Rotation snap step"] = "Krok przyciągania obrotu",
        ["White"] = "Biały", ["Stone Grey"] = "Szary kamienny", ["Dark Grey"] = "Ciemnoszary", ["Black"] = "Czarny", ["Red"] = "Czerwony",
        ["Orange"] = "Pomarańczowy", ["Yellow"] = "Żółty", ["Lime"] = "Limonkowy", ["Green"] = "Zielony", ["Teal"] = "Morski",
        ["Cyan"] = "Cyjan", ["Blue"] = "Niebieski", ["Navy"] = "Granatowy", ["Purple"] = "Fioletowy", ["Pink"] = "Różowy",
        ["Brown"] = "Brązowy", ["Beige"] = "Beżowy",

        // panels
        ["EXPLORER"] = "EKSPLORATOR", ["PROPERTIES"] = "WŁAŚCIWOŚCI", ["HISTORY  ·  click a step to go back"] = "HISTORIA  ·  kliknij krok, aby wrócić",
        ["No tool"] = "Bez narzędzia",
        ["Click to place  ·  pick a shape in the toolbar  ·  press 1 again to unequip"] = "Kliknij, aby umieścić  ·  wybierz kształt na pasku  ·  naciśnij 1 ponownie, aby odłożyć",
        ["Drag the arrows to move along an axis  ·  drag empty space to box-select"] = "Przeciągaj strzałki, aby przesuwać wzdłuż osi  ·  przeciągnij po pustym miejscu, aby zaznaczyć prostokątem",
        ["Drag a ball to resize  ·  hold Ctrl = both sides  ·  hold Alt = all directions"] = "Przeciągnij kulkę, aby zmienić rozmiar  ·  Ctrl = w obie strony  ·  Alt = we wszystkich kierunkach",
        ["Drag a ring to rotate"] = "Przeciągnij pierścień, aby obrócić",
        ["Click parts to paint them with the current color & material"] = "Klikaj części, aby pomalować je bieżącym kolorem i materiałem",
        ["Click to select  ·  drag to box-select  ·  RMB look  ·  WASD fly  ·  Wheel zoom  ·  F1 help"] = "Kliknij, aby zaznaczyć  ·  przeciągnij, aby zaznaczyć prostokątem  ·  PPM rozglądanie  ·  WASD latanie  ·  kółko zoom  ·  F1 pomoc",
        ["Pos"] = "Poz.", ["Size"] = "Rozmiar", ["{0} selected"] = "Zaznaczono: {0}", ["Box select"] = "Zaznaczanie prostokątem", ["Rotating"] = "Obracanie",
        ["Scaling"] = "Skalowanie", ["all directions"] = "we wszystkich kierunkach", ["both sides"] = "w obie strony",

        // toasts & messages
        ["New build"] = "Nowa budowla", ["Recovered autosave"] = "Przywrócono autozapis", ["(older steps)"] = "(starsze kroki)",
        ["Edit properties"] = "Edycja właściwości", ["Rename"] = "Zmiana nazwy", ["Copied"] = "Skopiowano",
        ["Rotate 90°"] = "Obrót o 90°", ["Tilt 90°"] = "Przechylenie o 90°", ["Lock"] = "Blokada", ["Unlock"] = "Odblokowanie",
        ["Locked"] = "Zablokowano", ["Unlocked"] = "Odblokowano", ["Nudge"] = "Drobne przesunięcie", ["Insert house"] = "Wstawienie domu",
        ["Demo build"] = "Budowla demonstracyjna", ["Opened"] = "Otwarto", ["Saved"] = "Zapisano", ["Import"] = "Import",
        ["Imported"] = "Zaimportowano", ["Exported"] = "Wyeksportowano", ["Nothing to import in"] = "Brak danych do zaimportowania w pliku",
        ["(scaled down to fit)"] = "(pomniejszono, aby się zmieścił)", ["(scaled up to be visible)"] = "(powiększono, aby był widoczny)",
        ["Screenshot saved:"] = "Zapisano zrzut ekranu:", ["Hello!"] = "Cześć!",
        ["TeldeTec found an autosaved build from last time.\nDo you want to recover it?"] = "TeldeTec znalazło automatycznie zapisaną budowlę z poprzedniej sesji.\nCzy chcesz ją przywrócić?",
        ["Recover build"] = "Przywracanie budowli", ["Save changes to your build?"] = "Zapisać zmiany w budowli?",
        ["Untitled"] = "Bez tytułu", ["TeldeTec build"] = "Budowla TeldeTec", ["MyBuild"] = "MojaBudowla", ["Save failed"] = "Nie udało się zapisać",
        ["Could not open file:"] = "Nie udało się otworzyć pliku:", ["Could not import file:"] = "Nie udało się zaimportować pliku:",
        ["Import model into the current build"] = "Importuj model do bieżącej budowli", ["All supported models"] = "Wszystkie obsługiwane modele",
        ["There is nothing to export yet — place some parts first."] = "Na razie nie ma czego eksportować — najpierw umieść jakieś części.",
        ["Export"] = "Eksport", ["Export selection"] = "Eksport zaznaczenia", ["Export whole build"] = "Eksport całej budowli",
        ["Export failed"] = "Eksport nie powiódł się", ["Wavefront OBJ + MTL + textures"] = "Wavefront OBJ + MTL + tekstury",
        ["glTF binary"] = "glTF binarny", ["STL for 3D printing"] = "STL do druku 3D", ["PLY with colors"] = "PLY z kolorami",
        ["PNG image"] = "Obraz PNG", ["Screenshot failed"] = "Nie udało się zrobić zrzutu ekranu",
        ["The language changes after TeldeTec restarts.\nRestart now?"] = "Język zmieni się po ponownym uruchomieniu TeldeTec.\nUruchomić ponownie teraz?",
        // sections, properties and descriptions
        ["TeldeTec — Controls"] = "TeldeTec — sterowanie",
        ["Data"] = "Dane", ["Behavior"] = "Zachowanie", ["Appearance"] = "Wygląd", ["Position"] = "Pozycja",
        ["Rotation"] = "Obrót", ["Curves"] = "Krzywizny", ["Text"] = "Tekst",
        ["Name"] = "Nazwa", ["Shape"] = "Kształt", ["Transparency"] = "Przezroczystość",
        ["Name shown in the Explorer and in exported files"] = "Nazwa widoczna w Eksploratorze i w eksportowanych plikach",
        ["Imported models use the Model shape"] = "Importowane modele mają kształt „Model”",
        ["Locked parts can't be clicked in the viewport"] = "Zablokowanych części nie da się kliknąć w widoku 3D",
        ["0 = solid, 1 = invisible"] = "0 = pełna, 1 = niewidoczna",
        ["Round corners"] = "Zaokrąglenie narożników",
        ["Corner radius in studs (blocks, text and cylinders)"] = "Promień zaokrąglenia w jednostkach (klocki, napisy i walce)",
        ["Bend"] = "Wygięcie",
        ["Bends the part into an arc, in degrees (-360 to 360)"] = "Wygina część w łuk, w stopniach (od -360 do 360)",
        ["Bend direction"] = "Kierunek wygięcia",
        ["Which length of the part gets bent"] = "Który wymiar części zostanie wygięty",
        ["Twist"] = "Skręcenie",
        ["Twists the part around its height, in degrees"] = "Skręca część wokół jej wysokości, w stopniach",
        ["Taper"] = "Zwężenie",
        ["Size of the top compared to the bottom, in percent (100 = straight)"] = "Rozmiar góry w stosunku do dołu, w procentach (100 = prosto)",
        ["Type \\n to start a new line"] = "Wpisz \\n, aby zacząć nową linię",
        ["Font"] = "Czcionka", ["Text color"] = "Kolor tekstu",
        ["Bold"] = "Pogrubienie", ["Italic"] = "Kursywa",
        ["Text size"] = "Rozmiar tekstu",
        ["Maximum letter height, in percent of the sign (text always fits)"] = "Maksymalna wysokość liter w procentach napisu (tekst zawsze się mieści)",
        // yes/no values and argument words
        ["Yes"] = "Tak", ["No"] = "Nie", ["Length (X)"] = "Długość (X)", ["Depth (Z)"] = "Głębokość (Z)",
        // shapes
        ["Block"] = "Klocek", ["Sphere"] = "Kula", ["Cylinder"] = "Walec", ["Wedge"] = "Klin", ["Cone"] = "Stożek",
        ["Pyramid"] = "Ostrosłup", ["Corner Wedge"] = "Klin narożny", ["Hexagon"] = "Sześciokąt", ["Dome"] = "Kopuła",
        ["Torus"] = "Torus", ["Tube"] = "Rura", ["Stairs"] = "Schody", ["Model"] = "Model",
        // material groups
        ["Basic"] = "Podstawowe", ["Metals"] = "Metale", ["Stone & building"] = "Kamień i budowlane",
        ["Nature"] = "Natura", ["Fabric & leather"] = "Tkaniny i skóra",
        // materials
        ["Plastic"] = "Plastik", ["Smooth Plastic"] = "Gładki plastik", ["Metal"] = "Metal", ["Diamond Plate"] = "Blacha ryflowana",
        ["Corroded Metal"] = "Skorodowany metal", ["Foil"] = "Folia", ["Carbon Fiber"] = "Włókno węglowe", ["Neon"] = "Neon",
        ["Glass"] = "Szkło", ["Ice"] = "Lód", ["Wood"] = "Drewno", ["Wood Planks"] = "Deski", ["Brick"] = "Cegła",
        ["Cobblestone"] = "Bruk", ["Concrete"] = "Beton", ["Asphalt"] = "Asfalt", ["Slate"] = "Łupek", ["Granite"] = "Granit",
        ["Marble"] = "Marmur", ["Pebble"] = "Otoczaki", ["Rock"] = "Skała", ["Tiles"] = "Płytki", ["Sand"] = "Piasek",
        ["Grass"] = "Trawa", ["Snow"] = "Śnieg", ["Fabric"] = "Tkanina", ["Leather"] = "Skóra", ["Rubber"] = "Guma",
        // part names
        ["Floor"] = "Podłoga", ["Back wall"] = "Ściana tylna", ["Left wall"] = "Ściana lewa", ["Right wall"] = "Ściana prawa",
        ["Front wall"] = "Ściana frontowa", ["Above door"] = "Nadproże", ["Door"] = "Drzwi", ["Window"] = "Okno", ["Roof"] = "Dach",
        ["Chimney"] = "Komin", ["Steps"] = "Stopnie", ["Lamp"] = "Lampa", ["Lawn"] = "Trawnik", ["Road"] = "Droga",
        ["Trunk"] = "Pień", ["Tree"] = "Drzewo", ["Bush"] = "Krzak", ["Arch"] = "Łuk", ["Pillar"] = "Kolumna", ["Sign"] = "Szyld",
        ["Ring"] = "Pierścień", ["Post"] = "Słupek", ["Bench"] = "Ławka", ["Twisted"] = "Skręcony", ["Vase"] = "Wazon",
        ["Rounded"] = "Zaokrąglony", ["Ramp"] = "Rampa",
        ["Round · Bend · Twist · Taper"] = "Zaokrąglij · Wygnij · Skręć · Zwęź",
    };

    // translate an English key
    public static string T(string en) => Polish && PL.TryGetValue(en, out string v) ? v : en switch
    {
        "HELP"  => HelpEn,
        "ABOUT" => AboutEn,
        _       => en,
    };

    // translate + format a template
    public static string F(string en, params object[] a) => string.Format(Culture, T(en), a);

    // word for an enum value (shape / material group / bend axis)
    public static string Pretty(Enum e) => e switch
    {
        Shape s     => s == Shape.Mesh ? "Model" : Regex.Replace(e.ToString(), "(?<=[a-z])(?=[A-Z])", " "),
        BendAxis b  => b == BendAxis.X ? "Length (X)" : b == BendAxis.Z ? "Depth (Z)" : Regex.Replace(e.ToString(), "(?<=[a-z])(?=[A-Z])", " "),
        MatGroup mg => mg switch { MatGroup.Metal => "Metals", MatGroup.Stone => "Stone & building", MatGroup.Soft => "Fabric & leather", _ => Regex.Replace(e.ToString(), "(?<=[a-z])(?=[A-Z])", " ") },
        _           => Regex.Replace(e.ToString(), "(?<=[a-z])(?=[A-Z])", " "),
    };

    // translated label for an enum value - used by the property converters
    public static string Name(Enum e) => T(Pretty(e));

    // plural forms, eg  3 "części" / 5 "części" / 1 part(s)
    static string Plural(int n, string one, string few, string many)
    {
        // This is the three-way Polish plural. Exactly 1 takes the singular form; every other
        // count is sorted into the few or many form below.
        if (n == 1) return one;
        // m is the last digit and m2 the last two digits; for a negative n both remainders come
        // out negative or zero, so those counts end in the many form.
        int m = n % 10, m2 = n % 100;
        // The is-patterns bind tighter than &&, so this reads as m in 2..4 and m2 outside 12..14.
        // Traces: 3 gives m 3 and m2 3, so few; 22 gives m 2 and m2 22, so few; 13 gives m 3 and
        // m2 13, so many; 25 gives m 5, so many; 21 gives m 1 but is not exactly 1, so many.
        return m is >= 2 and <= 4 && m2 is < 12 or > 14 ? few : many;
    }

    /// <summary>
    /// In Polish the count is grouped with pl-PL separators, and the noun goes through Plural. Here
    /// the few and many forms are the same word, so only 1 differs: 1 gives część and 1500 gives
    /// części. The English branch formats {n:N0} through string interpolation, which uses the
    /// thread's current culture rather than Culture, and adds s to every count but 1, so 0 gives 0
    /// parts.
    /// </summary>
    public static string Parts(int n) => Polish
        ? $"{n.ToString("N0", Culture)} {Plural(n, "część", "części", "części")}"
        : $"{n:N0} part{(n == 1 ? "" : "s")}";

    /// <summary>
    /// Uses the same scheme as Parts, but triangles have three distinct Polish forms: 1 gives
    /// trójkąt, 2 or 24 gives trójkąty, and 5, 12 or 21 gives trójkątów.
    /// </summary>
    public static string Tris(int n) => Polish
        ? $"{n.ToString("N0", Culture)} {Plural(n, "trójkąt", "trójkąty", "trójkątów")}"
        : $"{n:N0} triangle{(n == 1 ? "" : "s")}";
}

// ---- localized property-grid attributes --------------------------------------
// Category / DisplayName / Description go through L.T; enums and booleans get
// their values translated. All of these read the chosen language.
internal class LCat : CategoryAttribute
{
    /// <summary>
    /// Passes the English key to the base class as the category name; the base class hands it to
    /// GetLocalizedString, which the override below turns into the displayed text.
    /// </summary>
    public LCat(string k) : base(k) { }
    /// <summary>
    /// The text goes through L.T, so a category key missing from PL shows in English even when
    /// Polish is on.
    /// </summary>
    protected override string GetLocalizedString(string value) => L.T(value);
}
internal class LName : DisplayNameAttribute
{
    /// <summary>
    /// Stores the raw English key in the protected base field, so the translation happens when
    /// DisplayName is read, not when the attribute is built.
    /// </summary>
    public LName(string k) { DisplayNameValue = k; }
    /// <summary>
    /// Because the translation is done on read, the same attribute instance yields whichever
    /// language L.Polish selects at that moment.
    /// </summary>
    public override string DisplayName => L.T(DisplayNameValue);
}
internal class LDesc : DescriptionAttribute
{
    /// <summary>
    /// Follows the same pattern as LName: the key is stored untranslated, and Description runs it
    /// through L.T on each read.
    /// </summary>
    public LDesc(string k) { DescriptionValue = k; }
    public override string Description => L.T(DescriptionValue);
}

/// <summary>
/// This enum converter makes the grid show the words from L.Name instead of the raw enum
/// identifiers, and it reads those same words back into values.
/// </summary>
internal class LEnum<T> : EnumConverter where T : struct, Enum
{
    /// <summary>
    /// Passes typeof(T) to EnumConverter, so the base class's value list and its fallback
    /// conversions work on the same enum.
    /// </summary>
    public LEnum() : base(typeof(T)) { }
    public override object ConvertTo(ITypeDescriptorContext c, CultureInfo culture, object value, Type dest)
    {
        // Only conversion to string is localized; any other target type, or a value that is not an
        // enum, goes to the base converter unchanged.
        if (dest == typeof(string) && value is Enum e) return L.Name(e);
        return base.ConvertTo(c, culture, value, dest);
    }
    /// <summary>
    /// The loop returns the first value in Enum.GetValues order whose label or identifier matches.
    /// If two values ever shared a translated label, the text would always resolve to the earlier
    /// one.
    /// </summary>
    public override object ConvertFrom(ITypeDescriptorContext c, CultureInfo culture, object value)
    {
        // the PropertyGrid's combo shows and edits the same translated text,
        // so match that text first and fall back to the raw enum name
        if (value is string s)
            foreach (T x in (T[])Enum.GetValues(typeof(T)))
                if (string.Equals(L.Name(x), s, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(x.ToString(), s, StringComparison.OrdinalIgnoreCase)) return x;
        // This line is reached for input that is not a string, or for a string that matches no
        // label or identifier; EnumConverter then applies its own parsing.
        return base.ConvertFrom(c, culture, value);
    }
}

/// <summary>
/// This boolean converter shows Yes and No, or Tak and Nie in Polish, instead of True and False.
/// </summary>
internal class LBool : BooleanConverter
{
    public override object ConvertTo(ITypeDescriptorContext c, CultureInfo culture, object value, Type dest)
    {
        // Only conversion to string is localized; other target types fall through to
        // BooleanConverter.
        if (dest == typeof(string) && value is bool d) return L.T(d ? "Yes" : "No");
        return base.ConvertTo(c, culture, value, dest);
    }
    public override object ConvertFrom(ITypeDescriptorContext c, CultureInfo culture, object value)
    {
        // The translated Yes is compared exactly and case-sensitively, while true and false are
        // accepted in any case. So in Polish mode the lowercase tak does not match here, and
        // neither does the English Yes; both fall through to the base converter.
        if (value is string s && (s == L.T("Yes") || s.Equals("true", StringComparison.OrdinalIgnoreCase))) return true;
        // Applies the same rule for the negative value. Any string matching neither check, or any
        // input that is not a string, is left to BooleanConverter and its own parsing.
        if (value is string s2 && (s2 == L.T("No") || s2.Equals("false", StringComparison.OrdinalIgnoreCase))) return false;
        return base.ConvertFrom(c, culture, value);
    }
}

// a draggable handle in the viewport
internal class Handle
{
    /// <summary>
    /// Together with Sign, Axis forms the identity that Same compares.
    /// </summary>
    public int Axis;          // 0 x, 1 y, 2 z   (-1 for ball handles)
    public int Sign;
    public V3 Dir;            // world direction of the axis
    public V3 A, B;           // screen-space segment endpoints
    public float Radius;      // ball handles only
    /// <summary>
    /// The comparison ignores Dir, A, B and Radius, so a handle rebuilt with new screen coordinates
    /// still matches an earlier one with the same Axis and Sign. A null argument never matches.
    /// </summary>
    public bool Same(Handle o) => o != null && o.Axis == Axis && o.Sign == Sign;
}

/// <summary>
/// Pairs a list of parts with the label text for one history step.
/// </summary>
internal class UndoStep { public List<Part> State; public string Label; }

// eats the Alt key-up once after an alt+drag so Windows
// can't hand focus to the menu bar
internal class AltFilter : IMessageFilter
{
    /// <summary>
    /// Arming flag: the filter does nothing until Eat is set to true, and it clears the flag itself
    /// after swallowing one message, so each arming covers a single Alt release.
    /// </summary>
    public bool Eat;
    public bool PreFilterMessage(ref Message m)
    {
        // 0x105 is the Win32 WM_SYSKEYUP message, and Keys.Menu is the Alt key's virtual-key code.
        // Returning true drops the message before dispatch. For any other message or key, or while
        // Eat is false, the filter returns false and Windows Forms handles the message as usual.
        if (m.Msg == 0x105 && (int)m.WParam == (int)Keys.Menu && Eat) { Eat = false; return true; }
        return false;
    }
}

// offers the installed font names in the property grid
internal class FontNameConverter : StringConverter
{
    /// <summary>
    /// Font family names are read once, on the first request, and then shared by every instance for
    /// the rest of the process, so fonts installed after that do not appear in the list.
    /// </summary>
    static string[] names;
    public override bool GetStandardValuesSupported(ITypeDescriptorContext c) => true;
    /// <summary>
    /// Returning false makes the list non-exclusive, so the grid's combo still accepts a typed font
    /// name that is not among the installed families.
    /// </summary>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext c) => false;
    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext c)
    { names ??= new InstalledFontCollection().Families.Select(f => f.Name).ToArray();
      return new StandardValuesCollection(names); }
}
