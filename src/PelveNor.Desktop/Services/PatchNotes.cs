/*
 * Holds the release notes shown in the tutorial dialogs as one static table, keyed by version
 * string. Each entry is built from a date plus an English and a Russian array of bullet strings.
 * In every entry the two arrays have the same count, and the same index in each describes the same
 * change, so a consumer can pick one language by its UI setting without any other mapping.
 * LatestVersion just forwards AppInfo.Version, which ties the running build's version text to a
 * key in Entries.
 */
using System.Collections.Generic;
using System.Reflection;

namespace PelveNor.Desktop.Services;

/// <summary>
/// Release notes for UI tutorial dialogs. Each version is a rigid pair of bullet
/// lists with the same length; consumers pick the language matching their own UI
/// language (e.g. via LocaleManager.Instance.CurrentLanguage). When shipping a new release,
/// add an entry keyed by the new version here.
/// </summary>
internal static class PatchNotes
{
    public static string LatestVersion => AppInfo.Version;

    /// <summary>
    /// The initializer uses indexer assignment (["key"] = value), not Add, so a repeated version
    /// key silently replaces the earlier entry instead of throwing at type initialization. Keys are
    /// plain strings, so an ordinal sort of them is not a version sort: "1.10.0" sorts before
    /// "1.2.0" because '1' &lt; '2' at the third character. Dictionary also does not promise that
    /// enumeration follows insertion order. To list entries newest-first, parse the keys with
    /// System.Version and sort on that.
    /// </summary>
    public static readonly Dictionary<string, PatchNotesEntry> Entries =
        new Dictionary<string, PatchNotesEntry>
        {
            ["1.3.0"] = new(
                Date: "2026-08-03",

                English: new[]
                {
                    "New: Save from Pinterest in one click — a browser extension (Chrome / Edge / Brave) adds a \"Save to PelveNor\" button on any pin. Images, animated GIFs, and video pins import straight into your library with the source link kept. Install it from Tools → Pinterest → Install browser extension.",
                    "New: the AI learns your tags — approve a suggested tag (✦ → ✓) or add your own, and PelveNor builds a personal model of your taxonomy. The more you tag, the better its suggestions get, including tags that aren't in the built-in vocabulary.",
                    "New: choose your AI model — ViT-B/32 (fast) or ViT-B/16 (more accurate) under Tools → AI → AI model.",
                    "Improved: AI tagging now resumes where it left off — close the app mid-batch and it continues from the same asset on next launch.",
                    "Improved: more accurate AI tags — reject anchors and per-category scoring cut false positives on generic images.",
                    "Improved: the \"Add Folder\" button is now split — the main action imports images only; the ▼ menu adds a folder including videos.",
                    "Fixed: Manage Folders froze on large libraries.",
                    "Fixed: deleting a video group left its frames scattered as loose assets — video groups now delete cleanly and can't be accidentally ungrouped.",
                },

                Russian: new[]
                {
                    "Новое: сохранение из Pinterest в один клик — расширение браузера (Chrome / Edge / Brave) добавляет кнопку «Save to PelveNor» на любой пин. Картинки, гифки и видео-пины импортируются прямо в библиотеку со ссылкой на источник. Установка: Инструменты → Pinterest → Установить расширение браузера.",
                    "Новое: ИИ учится на ваших тегах — подтвердите предложенный тег (✦ → ✓) или добавьте свой, и PelveNor строит персональную модель вашей разметки. Чем больше вы тегируете, тем точнее подсказки — включая теги, которых нет во встроенном словаре.",
                    "Новое: выбор модели ИИ — ViT-B/32 (быстрее) или ViT-B/16 (точнее) в «Инструменты → ИИ → Модель ИИ».",
                    "Улучшено: ИИ-тегирование продолжается с места остановки — закройте приложение посреди пакета, и при следующем запуске оно продолжит с того же ассета.",
                    "Улучшено: точнее ИИ-теги — «якоря отклонения» и раздельная оценка по категориям убирают ложные срабатывания на обычных изображениях.",
                    "Улучшено: кнопка «Добавить папку» стала раздельной — основное действие импортирует только картинки; меню ▼ добавляет папку с видео.",
                    "Исправлено: «Управление папками» зависало на больших библиотеках.",
                    "Исправлено: при удалении видео-группы её кадры оставались разрозненными ассетами — теперь видео-группы удаляются чисто и не могут быть случайно разгруппированы.",
                }),

            ["1.2.0"] = new(
                Date: "2026-06-27",

                English: new[]
                {
                    "Photoshop integration is now free for everyone — Send to Photoshop, drag-out, and batch placement no longer need a Pro license.",
                    "New: Asset groups — collapse a series of related assets under a folder tile, with per-group accent colors and inherited tags / libraries.",
                    "New: Detect series — automatically group assets by filename pattern; the review dialog has search and select-all / none.",
                    "New: MOV support — imported as a sealed group with a film-roll icon; frame previews live on disk, full resolution is extracted only when you Send to Photoshop.",
                    "New: FFmpeg installs itself — downloaded on first .mov import, or on demand from Tools → Download FFmpeg.",
                    "Improved: active filters show as removable chips in the search bar; the blend-mode filter became a dropdown.",
                    "Updated: runs on .NET 10 (the installer downloads the runtime automatically if it's missing).",
                    "Security: applied security patches.",
                },

                Russian: new[]
                {
                    "Интеграция с Photoshop теперь бесплатна для всех — Send to Photoshop, drag-out и пакетная вставка больше не требуют Pro.",
                    "Новое: группы ассетов — связанные ассеты сворачиваются в папку со своим цветом; теги и библиотеки наследуются.",
                    "Новое: распознавание серий — автоматическая группировка по шаблону имени файла; в диалоге есть поиск и кнопки «выбрать всё / ничего».",
                    "Новое: поддержка MOV — импортируется как запечатанная группа со значком киноленты; превью кадров на диске, полное разрешение извлекается только при «Отправить в Photoshop».",
                    "Новое: FFmpeg ставится сам — скачается при первом импорте .mov или вручную из «Инструменты → Загрузить FFmpeg».",
                    "Улучшено: активные фильтры показываются как удаляемые чипы в строке поиска; фильтр по режиму наложения стал выпадающим списком.",
                    "Обновлено: приложение работает на .NET 10 (инсталлятор сам скачает рантайм, если его нет).",
                    "Безопасность: применены патчи безопасности.",
                }),

            ["1.1.0"] = new(
                Date: "2026-05-01",

                English: new[]
                {
                    "Bulk tag operations — right-click → Add Tag… or Remove Tag… now applies to every selected asset in one shot. Remove Tag… shows only the tags actually present on the selection.",
                    "Bulk library operations — right-click → Add to Library or Remove from Library across a selection. Remove from Library only lists libraries the selection actually belongs to.",
                    "Delete from right-click menu, with a three-way dialog: cancel, remove from the app only (keeps source files on disk), or delete from disk (irreversible).",
                    "\"Send to Photoshop\" is now the first item in the asset right-click menu, and brings the Photoshop window to the foreground after placing.",
                    "Tag and library chip counts in the sidebar refresh immediately after add/remove/delete — no more stale numbers.",
                    "Multi-select aware throughout: drag a selection out to Photoshop, place a selection as a layer group, set blend mode or rating across a selection.",
                    "Performance: bulk tag and library operations on selections of hundreds of assets no longer freeze the UI. Each operation is now a single database round-trip regardless of selection size.",
                    "Performance: delete is fast now, even for hundreds of assets at once. The previous version froze for seconds on every delete, even single-asset.",
                    "Performance: thumbnails decode at a capped 256-px width with a smaller scaling mode — fixes rare GPU memory crashes on multi-monitor resizes and reduces overall memory pressure on large libraries.",
                    "Stability: fixed a crash in the asset grid that could trigger when items were removed from the source while scrolling.",
                },

                Russian: new[]
                {
                    "Массовые операции с тегами — правый клик → «Добавить тег…» или «Удалить тег…» теперь применяются ко всему выделению за один раз. «Удалить тег…» показывает только теги, реально присутствующие на выделении.",
                    "Массовые операции с библиотеками — правый клик → «Добавить в библиотеку» или «Удалить из библиотеки» для выделения. «Удалить из библиотеки» показывает только те библиотеки, в которых реально состоит выделение.",
                    "Удаление через контекстное меню с тремя вариантами: отмена, удалить только из приложения (исходные файлы остаются на диске), удалить с диска (необратимо).",
                    "«Отправить в Photoshop» теперь первый пункт в контекстном меню ассета и автоматически переключает окно Photoshop на передний план после размещения.",
                    "Счётчики тегов и библиотек в боковой панели обновляются сразу после добавления/удаления — больше никаких устаревших чисел.",
                    "Учёт множественного выделения везде: перетаскивание выделения в Photoshop, размещение выделения как группы слоёв, массовое выставление режима наложения и рейтинга.",
                    "Производительность: массовые операции с тегами и библиотеками на выделении в сотни ассетов больше не подвешивают интерфейс. Теперь это один запрос к базе вне зависимости от размера выделения.",
                    "Производительность: удаление теперь быстрое даже для сотен ассетов сразу. В предыдущей версии интерфейс зависал на секунды даже при удалении одного ассета.",
                    "Производительность: миниатюры декодируются с ограничением до 256 пикселей и более лёгким режимом масштабирования — исправляет редкие сбои GPU при изменении размера окна на многомониторных конфигурациях и снижает потребление памяти на больших библиотеках.",
                    "Стабильность: исправлено падение в сетке ассетов, которое могло возникать при удалении элементов во время прокрутки.",
                }),

            ["1.0.3"] = new(
                Date: "2026-04-23",

                English: new[]
                {
                    "Photoshop: switch between Embedded and Linked Smart Object placement via Tools → Photoshop → Smart Object mode. Embedded is the new default — the PSD stays self-contained.",
                    "Tools menu reorganized — Photoshop and AI operations moved into their own submenus so the menu is easier to scan.",
                    "New \"?\" help button in the toolbar with Help Tour, online Changelog, Check for Updates and About. The old \"?\" icon in the title bar was removed.",
                    "\"How to use Photoshop integration\" dialog now always opens on demand, with a live connection-status banner at the top.",
                    "Grid-size slider moved from the top toolbar into the status bar, next to the thumbnail-background swatch.",
                    "Status bar redesigned: static facts (library size, selection count) on the left, the current task with progress bar in the center, controls on the right. The duplicate progress overlay on the library sidebar was removed.",
                    "Progress bar no longer disappears mid-task when another operation starts (e.g. clicking a library while Find Duplicates is hashing).",
                    "Tag Manager and Library Manager dialogs fully localized to Russian — delete/merge/rename confirmations now respect the UI language.",
                },

                Russian: new[]
                {
                    "Photoshop: переключатель между встроенным и связанным Smart Object в «Инструменты → Photoshop → Режим Smart Object». По умолчанию теперь Встроенный — PSD становится самодостаточным.",
                    "Меню «Инструменты» переработано — операции Photoshop и ИИ сгруппированы в отдельные подменю, чтобы легче ориентироваться.",
                    "Новая кнопка «?» на панели инструментов: тур по интерфейсу, онлайн-журнал изменений, проверка обновлений, «О программе». Старая «?» из заголовка окна убрана.",
                    "Окно «Как использовать интеграцию с Photoshop» теперь открывается по требованию с живым индикатором подключения в шапке.",
                    "Ползунок размера сетки переехал с верхней панели в строку статуса, рядом с переключателем фона миниатюр.",
                    "Строка статуса переработана: статичные факты (размер библиотеки, выделение) слева, текущая задача с прогресс-баром по центру, контролы справа. Убрана дублирующая индикация прогресса в боковой панели.",
                    "Прогресс-бар больше не исчезает посреди задачи, когда пользователь запускает другую операцию (например, кликает библиотеку во время поиска дубликатов).",
                    "Диалоги «Управление тегами» и «Управление библиотеками» полностью переведены на русский — подтверждения удаления/объединения/переименования теперь соответствуют языку интерфейса.",
                }),

            ["1.0.2"] = new(
                Date: "2026-04-21",

                English: new[]
                {
                    "Semantic text search: toggle the ✦ star next to the search box and type a natural phrase like \"moody forest fog\" — CLIP finds matches by meaning. Keyword matches still rank on top.",
                    "Library manager: rename, edit description, merge, delete and create collections from a single window (Tools → Manage Libraries).",
                    "Drag to reorder libraries in the sidebar. Your order is remembered between launches.",
                    "Tag filter now scopes to selected libraries — only tags that appear on assets in the chosen libraries are shown.",
                    "Thumbnail background swatch in the status bar — click to cycle Black → App → White → Checker.",
                    "19 new AI classifiers: 7 animals (Horse, Dog, Cat, Bear, Wolf, Deer, Bird) plus Rust, Wood, Metal, Fabric, Storm, Galaxy, Aurora, Splash, Leaves, Petals, Crystal, Sparks.",
                    "Bulk rating: setting a rating on multiple selected assets now correctly saves every one of them.",
                    "Missing thumbnails auto-rebuild on startup — no more blank grid cells after the cache folder gets wiped.",
                    "Edits to rating, notes and favorites made just before closing the window are now always saved.",
                    "Clicking an image or empty space drops focus from the search box, so keyboard shortcuts work right away.",
                    "Photoshop connection indicator no longer stays gray when Photoshop was running before PelveNor started.",
                    "UI tour: new step covering keyboard shortcuts; the status-bar hint is now positioned correctly above the bar.",
                    "Activity tracking: using the app keeps your account marked as active for license-server purposes.",
                    "Security: Magick.NET bumped to 14.12.0, patching 10 known vulnerabilities.",
                },

                Russian: new[]
                {
                    "Семантический поиск по тексту: включите ✦ рядом с поиском и введите фразу вроде «туманный лес на рассвете» — CLIP найдёт подходящие ассеты по смыслу. Точные совпадения по словам по-прежнему остаются сверху.",
                    "Управление библиотеками: переименование, описание, объединение, удаление и создание коллекций из одного окна (Инструменты → Управление библиотеками).",
                    "Перетаскивание библиотек в боковой панели для изменения порядка. Порядок сохраняется между запусками.",
                    "Фильтр тегов теперь привязан к выбранным библиотекам — отображаются только теги, встречающиеся на ассетах выбранных библиотек.",
                    "Переключатель фона миниатюр в строке статуса — клик циклически меняет: Чёрный → Фон приложения → Белый → Шахматы.",
                    "19 новых AI-классификаторов: 7 животных (лошадь, собака, кот, медведь, волк, олень, птица), плюс ржавчина, дерево, металл, ткань, гроза, галактика, северное сияние, всплеск, листья, лепестки, кристалл, искры.",
                    "Массовое выставление рейтинга: при выборе нескольких ассетов рейтинг теперь корректно сохраняется для каждого.",
                    "Автоматическое восстановление отсутствующих миниатюр при запуске — больше никаких пустых ячеек после очистки кэша.",
                    "Изменения рейтинга, заметок и «избранного», сделанные прямо перед закрытием окна, теперь всегда сохраняются.",
                    "Клик по изображению или пустому месту убирает фокус с поиска, чтобы горячие клавиши снова работали.",
                    "Индикатор подключения Photoshop больше не остаётся серым, если Photoshop был запущен до PelveNor.",
                    "Обучение по UI: новый шаг с горячими клавишами; подсказка для строки статуса теперь корректно располагается над ней.",
                    "Учёт активности: использование приложения поддерживает ваш аккаунт в активном состоянии на сервере лицензий.",
                    "Безопасность: Magick.NET обновлён до 14.12.0, закрыто 10 известных уязвимостей.",
                }),
        };
}
