/*
 * Translates the launcher's interface text into one of six languages chosen at run time. Each key
 * in Table maps to an array of six strings whose positions match Codes. Set stores the chosen code
 * in shared static state, T reads the matching column, and F formats that template with arguments.
 * Status turns known English status lines into table keys, and for two prefixed lines it keeps
 * their variable tail. Unknown keys come back as the key itself and unknown statuses stay in
 * English; until Set is called, everything is English.
 */
namespace Milerex.Launcher;

/// <summary>
/// Every word the launcher shows, in the languages the game ships in:
/// English, Spanish, Portuguese, Polish, Korean and Chinese.
/// </summary>
internal static class Strings
{
    /// <summary>
    /// A code's position here is the column that T reads from every Table array, so this list,
    /// NativeNames and each array in Table must keep the same order and length. Adding a language
    /// means appending a code here and a string at that position in every Table entry. Lookups use
    /// Array.IndexOf, which compares strings ordinally and case-sensitively, so "EN" is not a known
    /// code.
    /// </summary>
    public static readonly string[] Codes = { "en", "es", "pt", "pl", "kr", "cn" };
    /// <summary>
    /// Display names, one per code at the same position, so NativeNames[i] names the language of
    /// Codes[i]; for example index 3 pairs "pl" with "Polski". Each name is written in its own
    /// language rather than read through T, so it reads the same whatever Current is.
    /// </summary>
    public static readonly string[] NativeNames = { "English", "Español", "Português", "Polski", "한국어", "中文" };

    /// <summary>
    /// The chosen language, shared by every caller in the process because the class is static. It
    /// starts as "en", so T and F give English until Set runs, and Set only stores a value found in
    /// Codes. T still guards with Math.Max: if IndexOf returned -1, column 0, English, would be
    /// read.
    /// </summary>
    private static string _current = "en";
    /// <summary>
    /// Read-only view of the chosen code; the only way to change it is Set, which keeps it inside
    /// Codes.
    /// </summary>
    public static string Current => _current;

    /// <summary>
    /// Stores code only when Array.IndexOf finds an exact, case-sensitive match in Codes. Anything
    /// else falls back to "en" rather than keeping the previous choice: an unknown code such as
    /// "fr", a differently cased "PL", or a null passed at run time, for which IndexOf returns -1.
    /// For example, Set("kr") makes T read column 4, and a later Set("fr") resets to English.
    /// </summary>
    public static void Set(string code) =>
        _current = Array.IndexOf(Codes, code) >= 0 ? code : "en";

    /// <summary>True when the code is one this launcher has words for.</summary>
    public static bool IsKnown(string? code) =>
        code is not null && Array.IndexOf(Codes, code) >= 0;

    /// <summary>The word for this key in the chosen language, or the key itself.</summary>
    public static string T(string key) =>
        Table.TryGetValue(key, out var v) ? v[Math.Max(0, Array.IndexOf(Codes, _current))] : key;

    /// <summary>
    /// Looks up the template through T, then fills its {0} and {1} placeholders from args via
    /// string.Format, which formats numeric arguments with the current culture. With Current "pl",
    /// F("rate_left", "2 MB", "1 min") reads "{0}/s, zostało {1}" and returns "2 MB/s, zostało 1
    /// min". An unknown key becomes the format string itself. A template that refers to a higher
    /// placeholder than args supplies throws FormatException, so callers must pass as many
    /// arguments as every language's template uses.
    /// </summary>
    public static string F(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>
    /// A status line, wherever it came from.
    ///
    /// Known English statuses are shown in the chosen language; the
    /// "Updated to" and "Could not start the game" lines keep their tail.
    /// Anything else stays in English.
    /// </summary>
    public static string Status(string english)
    {
        // An exact, ordinal match of the whole line against StatusKeys comes first. "Ready" maps
        // to "st_ready", but "ready" or "Ready." misses and moves on to the prefix checks below.
        if (StatusKeys.TryGetValue(english, out var key))
        {
            // Every value in StatusKeys has a row in Table, so this never falls back to the key
            // name; with Current "es", "Ready" becomes "Listo".
            return T(key);
        }

        // A line that only starts with this prefix, trailing space included, is a status with a
        // variable tail. The ordinal comparison is case-sensitive and does not depend on the
        // culture.
        if (english.StartsWith("Updated to ", StringComparison.Ordinal))
        {
            // Slices off the prefix with a range and passes the rest as the format argument, so
            // the tail is inserted as it is and is neither parsed for braces nor translated. With
            // Current "pt", "Updated to latest" gives "Atualizado para latest". A line that is
            // exactly the prefix yields an empty tail.
            return F("st_updated", english["Updated to ".Length..]);
        }

        // Same pattern for start failures; the colon and space belong to the prefix, so a line
        // without them, such as "Could not start the game", falls through to the English return.
        if (english.StartsWith("Could not start the game: ", StringComparison.Ordinal))
        {
            // Whatever reason text follows the colon stays untranslated. With Current "cn", "Could
            // not start the game: access denied" gives "无法启动游戏：access denied", because that
            // template uses a full-width colon.
            return F("st_start_fail", english["Could not start the game: ".Length..]);
        }

        // Anything unmatched is shown unchanged, in English, whatever Current is. For instance,
        // "Downloading 40%" is not the exact key "Downloading" and matches neither prefix, so it
        // is returned as given.
        return english;
    }

    /// <summary>
    /// English status line to a key in Table.
    /// </summary>
    private static readonly Dictionary<string, string> StatusKeys = new(StringComparer.Ordinal)
    {
        ["Checking for updates"] = "st_checking",
        ["The game is not installed"] = "st_not_installed",
        ["Update available"] = "st_update_avail",
        ["Ready"] = "st_ready",
        ["The server is unavailable"] = "st_unavailable",
        ["Game files need repair"] = "st_repair",
        ["Client is up to date"] = "st_uptodate",
        ["Cancelled"] = "st_cancelled",
        ["Something went wrong - see the log"] = "st_wrong",
        ["Close the game first, then try again"] = "st_close_game",
        ["Update failed - see the log"] = "st_update_failed",
        ["Game running"] = "st_running",
        ["Downloading"] = "st_downloading",
        ["Installing"] = "st_installing",
        ["Verifying game files"] = "st_verifying_game",
        ["Verifying downloaded files"] = "st_verifying_downloaded",
        ["Verifying installed files"] = "st_verifying_installed",
    };

    /// <summary>Keys to strings, in the same order as Codes.</summary>
    private static readonly Dictionary<string, string[]> Table = new(StringComparer.Ordinal)
    {
        ["play"] = new[]
            { "PLAY", "JUGAR", "JOGAR", "GRAJ", "플레이", "开始游戏" },
        ["update"] = new[]
            { "UPDATE", "ACTUALIZAR", "ATUALIZAR", "AKTUALIZUJ", "업데이트", "更新" },
        ["download_install"] = new[]
            { "DOWNLOAD & INSTALL", "INSTALAR JUEGO", "BAIXAR E INSTALAR", "ZAINSTALUJ GRĘ", "다운로드 및 설치", "下载并安装" },
        ["install"] = new[]
            { "INSTALL", "INSTALAR", "INSTALAR", "ZAINSTALUJ", "설치", "安装" },
        ["install_here"] = new[]
            { "INSTALL HERE", "INSTALAR AQUÍ", "INSTALAR AQUI", "ZAINSTALUJ TUTAJ", "여기에 설치", "安装到此处" },
        ["cancel"] = new[]
            { "CANCEL", "CANCELAR", "CANCELAR", "ANULUJ", "취소", "取消" },
        ["browse"] = new[]
            { "BROWSE", "EXAMINAR", "PROCURAR", "PRZEGLĄDAJ", "찾아보기", "浏览" },

        ["st_checking"] = new[]
            { "Checking for updates", "Buscando actualizaciones", "Procurando atualizações", "Sprawdzanie aktualizacji", "업데이트 확인 중", "正在检查更新" },
        ["st_not_installed"] = new[]
            { "The game is not installed", "El juego no está instalado", "O jogo não está instalado", "Gra nie jest zainstalowana", "게임이 설치되어 있지 않습니다", "游戏尚未安装" },
        ["st_update_ver"] = new[]
            { "Update {0}", "Actualización {0}", "Atualização {0}", "Aktualizacja {0}", "업데이트 {0}", "更新 {0}" },
        ["st_update_avail"] = new[]
            { "Update available", "Actualización disponible", "Atualização disponível", "Dostępna aktualizacja", "업데이트 가능", "有可用更新" },
        ["st_ready"] = new[]
            { "Ready", "Listo", "Pronto", "Gotowe", "준비 완료", "已就绪" },
        ["st_unavailable"] = new[]
            { "The server is unavailable", "El servidor no está disponible", "O servidor está indisponível", "Serwer jest niedostępny", "서버를 사용할 수 없습니다", "服务器不可用" },
        ["st_repair"] = new[]
            { "Game files need repair", "Hay que reparar los archivos del juego", "Os arquivos do jogo precisam ser reparados", "Pliki gry wymagają naprawy", "게임 파일을 복구해야 합니다", "游戏文件需要修复" },
        ["st_uptodate"] = new[]
            { "Client is up to date", "El cliente está actualizado", "O cliente está atualizado", "Klient jest aktualny", "클라이언트가 최신 상태입니다", "客户端已是最新" },
        ["st_cancelled"] = new[]
            { "Cancelled", "Cancelado", "Cancelado", "Anulowano", "취소됨", "已取消" },
        ["st_wrong"] = new[]
            {
                "Something went wrong - see the log", "Algo salió mal: revisa el registro",
                "Algo deu errado - veja o registro", "Coś poszło nie tak - sprawdź dziennik",
                "문제가 발생했습니다 - 로그를 확인하세요", "出了点问题，请查看日志"
            },
        ["st_close_game"] = new[]
            {
                "Close the game first, then try again", "Cierra el juego e inténtalo de nuevo",
                "Feche o jogo e tente novamente", "Najpierw zamknij grę, potem spróbuj ponownie",
                "먼저 게임을 종료한 후 다시 시도하세요", "请先关闭游戏，然后重试"
            },
        ["st_update_failed"] = new[]
            {
                "Update failed - see the log", "Error al actualizar: revisa el registro",
                "Falha na atualização - veja o registro", "Aktualizacja nie powiodła się - sprawdź dziennik",
                "업데이트 실패 - 로그를 확인하세요", "更新失败，请查看日志"
            },
        ["st_updated"] = new[]
            { "Updated to {0}", "Actualizado a {0}", "Atualizado para {0}", "Zaktualizowano do {0}", "{0}(으)로 업데이트됨", "已更新至 {0}" },
        ["st_running"] = new[]
            { "Game running", "Juego en ejecución", "Jogo em execução", "Gra uruchomiona", "게임 실행 중", "游戏运行中" },
        ["st_start_fail"] = new[]
            { "Could not start the game: {0}", "No se pudo iniciar el juego: {0}", "Não foi possível iniciar o jogo: {0}", "Nie udało się uruchomić gry: {0}", "게임을 시작할 수 없습니다: {0}", "无法启动游戏：{0}" },
        ["st_downloading"] = new[]
            { "Downloading", "Descargando", "Baixando", "Pobieranie", "다운로드 중", "正在下载" },
        ["st_installing"] = new[]
            { "Installing", "Instalando", "Instalando", "Instalowanie", "설치 중", "正在安装" },
        ["st_verifying_game"] = new[]
            { "Verifying game files", "Verificando archivos del juego", "Verificando arquivos do jogo", "Weryfikowanie plików gry", "게임 파일 확인 중", "正在验证游戏文件" },
        ["st_verifying_downloaded"] = new[]
            { "Verifying downloaded files", "Verificando archivos descargados", "Verificando arquivos baixados", "Weryfikowanie pobranych plików", "다운로드한 파일 확인 중", "正在验证已下载的文件" },
        ["st_verifying_installed"] = new[]
            { "Verifying installed files", "Verificando archivos instalados", "Verificando arquivos instalados", "Weryfikowanie zainstalowanych plików", "설치된 파일 확인 중", "正在验证已安装的文件" },

        ["files_n"] = new[]
            { "{0} files", "{0} archivos", "{0} arquivos", "{0} plików", "파일 {0}개", "{0} 个文件" },
        ["rate_left"] = new[]
            { "{0}/s, {1} left", "{0}/s, faltan {1}", "{0}/s, faltam {1}", "{0}/s, zostało {1}", "{0}/s, {1} 남음", "{0}/s，剩余 {1}" },
        ["eta_min"] = new[]
            { "{0} min {1} s", "{0} min {1} s", "{0} min {1} s", "{0} min {1} s", "{0}분 {1}초", "{0} 分 {1} 秒" },
        ["eta_s"] = new[]
            { "{0} s", "{0} s", "{0} s", "{0} s", "{0}초", "{0} 秒" },
        ["size_of"] = new[]
            { "{0} of {1}", "{0} de {1}", "{0} de {1}", "{0} z {1}", "{0} / {1}", "{0} / {1}" },
        ["boot_updating"] = new[]
            { "Updating to {0}", "Actualizando a {0}", "Atualizando para {0}", "Aktualizacja do {0}", "{0}(으)로 업데이트 중", "正在更新至 {0}" },
        ["boot_restarting"] = new[]
            { "Restarting", "Reiniciando", "Reiniciando", "Ponowne uruchamianie", "다시 시작 중", "正在重启" },
        ["error"] = new[]
            { "ERROR", "ERROR", "ERRO", "BŁĄD", "오류", "错误" },

        ["install_title"] = new[]
            { "Install Milerex War V2", "Instalar Milerex War V2", "Instalar Milerex War V2", "Zainstaluj Milerex War V2", "Milerex War V2 설치", "安装 Milerex War V2" },
        ["install_intro"] = new[]
            {
                "Welcome! Choose where the game should be installed. The launcher copies itself there and downloads the client.",
                "¡Bienvenido! Elige dónde instalar el juego. El launcher se copia allí y descarga el cliente.",
                "Bem-vindo! Escolha onde instalar o jogo. O launcher se copia para lá e baixa o cliente.",
                "Witaj! Wybierz, gdzie zainstalować grę. Launcher skopiuje się tam i pobierze klienta.",
                "환영합니다! 게임을 설치할 위치를 선택하세요. 런처가 해당 위치로 복사되어 클라이언트를 내려받습니다.",
                "欢迎！请选择游戏的安装位置。启动器会复制到该位置并下载客户端。"
            },
        ["install_folder"] = new[]
            { "INSTALL FOLDER", "CARPETA DE INSTALACIÓN", "PASTA DE INSTALAÇÃO", "FOLDER INSTALACJI", "설치 폴더", "安装文件夹" },
        ["install_to"] = new[]
            { "The game will be installed to {0}", "El juego se instalará en {0}", "O jogo será instalado em {0}", "Gra zostanie zainstalowana w {0}", "게임이 {0}에 설치됩니다", "游戏将安装到 {0}" },
        ["install_redirect"] = new[]
            {
                "That folder is already in use, so Milerex War V2 will be installed to {0} instead. Press Install again to continue.",
                "Esa carpeta ya está en uso, así que Milerex War V2 se instalará en {0}. Pulsa Instalar de nuevo para continuar.",
                "Essa pasta já está em uso, então o Milerex War V2 será instalado em {0}. Pressione Instalar novamente para continuar.",
                "Ten folder jest już używany, więc Milerex War V2 zostanie zainstalowany w {0}. Naciśnij Zainstaluj ponownie, aby kontynuować.",
                "해당 폴더는 이미 사용 중이므로 Milerex War V2는 {0}에 설치됩니다. 계속하려면 설치를 다시 누르세요.",
                "该文件夹已被占用，因此 Milerex War V2 将安装到 {0}。再次点击“安装”以继续。"
            },
        ["install_pick"] = new[]
            { "Choose where to install Milerex War V2", "Elige dónde instalar Milerex War V2", "Escolha onde instalar o Milerex War V2", "Wybierz miejsce instalacji Milerex War V2", "Milerex War V2를 설치할 위치 선택", "选择 Milerex War V2 的安装位置" },
        ["install_failed"] = new[]
            {
                "Could not install to that folder.", "No se pudo instalar en esa carpeta.",
                "Não foi possível instalar nessa pasta.", "Nie udało się zainstalować w tym folderze.",
                "해당 폴더에 설치할 수 없습니다.", "无法安装到该文件夹。"
            },

        ["display"] = new[]
            { "DISPLAY", "PANTALLA", "TELA", "EKRAN", "화면", "显示" },
        ["fullscreen"] = new[]
            { "Fullscreen", "Pantalla completa", "Tela cheia", "Pełny ekran", "전체 화면", "全屏" },
        ["windowed"] = new[]
            { "Windowed", "En ventana", "Em janela", "W oknie", "창 모드", "窗口" },
        ["double_size"] = new[]
            { "Double size", "Tamaño doble", "Tamanho duplo", "Podwójny rozmiar", "2배 크기", "双倍大小" },
        ["double_tip"] = new[]
            {
                "Doubles the window (windowed only)", "Duplica la ventana (solo en ventana)",
                "Dobra a janela (apenas em janela)", "Podwaja okno (tylko w trybie okna)",
                "창 크기를 2배로 (창 모드 전용)", "窗口放大一倍（仅窗口模式）"
            },
        ["lock_mouse"] = new[]
            { "Lock mouse to window borders", "Bloquear el ratón en los bordes de la ventana", "Prender o mouse nas bordas da janela", "Zablokuj mysz w granicach okna", "마우스를 창 안에 가두기", "将鼠标锁定在窗口内" },
        ["lock_tip"] = new[]
            {
                "Keeps the mouse inside the game window (windowed only)", "Mantiene el ratón dentro de la ventana del juego (solo en ventana)",
                "Mantém o mouse dentro da janela do jogo (apenas em janela)", "Utrzymuje mysz w oknie gry (tylko w trybie okna)",
                "마우스를 게임 창 안에 유지합니다 (창 모드 전용)", "将鼠标限制在游戏窗口内（仅窗口模式）"
            },
        ["language"] = new[]
            { "Language", "Idioma", "Idioma", "Język", "언어", "语言" },
        ["minimise"] = new[]
            { "Minimise", "Minimizar", "Minimizar", "Zminimalizuj", "최소화", "最小化" },
        ["close"] = new[]
            { "Close", "Cerrar", "Fechar", "Zamknij", "닫기", "关闭" },
        ["version"] = new[]
            { "Version {0}", "Versión {0}", "Versão {0}", "Wersja {0}", "버전 {0}", "版本 {0}" },
        ["notes_link"] = new[]
            { "Patch notes", "Notas del parche", "Notas do patch", "Notatki do patcha", "패치 노트", "更新日志" },
        ["notes_title"] = new[]
            { "PATCH NOTES", "NOTAS DEL PARCHE", "NOTAS DO PATCH", "NOTATKI DO PATCHA", "패치 노트", "更新日志" },
        ["welcome_link"] = new[]
            { "Welcome", "Bienvenido", "Bem-vindo", "Witaj", "환영합니다", "欢迎" },
        ["welcome_title"] = new[]
            { "WELCOME", "BIENVENIDO", "BEM-VINDO", "WITAJ", "환영합니다", "欢迎" },
        ["posts"] = new[]
            { "{0} POSTS", "{0} PUBLICACIONES", "{0} PUBLICAÇÕES", "{0} WPISÓW", "게시글 {0}개", "{0} 篇" },
        ["tag_patch"] = new[]
            { "PATCH", "PARCHE", "PATCH", "PATCH", "패치", "补丁" },
        ["no_detail"] = new[]
            {
                "No further detail was published for this entry.", "No se publicaron más detalles de esta entrada.",
                "Nenhum detalhe adicional foi publicado para esta entrada.", "Dla tego wpisu nie opublikowano więcej szczegółów.",
                "이 항목에 대한 추가 상세 내용은 없습니다.", "此条目没有更多详细信息。"
            },
        ["load_failed"] = new[]
            { "Could not load the patch notes - retrying", "No se pudieron cargar las notas del parche; reintentando", "Não foi possível carregar as notas do patch - tentando novamente", "Nie udało się wczytać notatek do patcha - ponawianie", "패치 노트를 불러오지 못했습니다 - 다시 시도 중", "无法加载更新日志，正在重试" },
        ["welcome_text"] = new[]
        {
            "Welcome to Milerex War V2!\n\n" +
            "Thank you for joining us. Pick your town, gather your guild and fight for your side in the war between Aresden and Elvine.\n\n" +
            "Patch notes will appear here with every update.\n\n" +
            "See you on the battlefield.",

            "¡Bienvenido a Milerex War V2!\n\n" +
            "Gracias por unirte. Elige tu ciudad, reúne a tu gremio y lucha por tu bando en la guerra entre Aresden y Elvine.\n\n" +
            "Las notas del parche aparecerán aquí con cada actualización.\n\n" +
            "Nos vemos en el campo de batalla.",

            "Bem-vindo ao Milerex War V2!\n\n" +
            "Obrigado por se juntar a nós. Escolha sua cidade, reúna sua guilda e lute pelo seu lado na guerra entre Aresden e Elvine.\n\n" +
            "As notas do patch aparecerão aqui a cada atualização.\n\n" +
            "Nos vemos no campo de batalha.",

            "Witaj w Milerex War V2!\n\n" +
            "Dziękujemy, że do nas dołączyłeś. Wybierz swoje miasto, zbierz gildię i walcz o swoją stronę w wojnie między Aresden a Elvine.\n\n" +
            "Notatki do patcha będą pojawiać się tutaj przy każdej aktualizacji.\n\n" +
            "Do zobaczenia na polu bitwy.",

            "Milerex War V2에 오신 것을 환영합니다!\n\n" +
            "함께해 주셔서 감사합니다. 마을을 고르고 길드를 모아 Aresden과 Elvine의 전쟁에서 당신의 진영을 위해 싸우세요.\n\n" +
            "패치 노트는 업데이트할 때마다 이곳에 표시됩니다.\n\n" +
            "전장에서 만나요.",

            "欢迎来到 Milerex War V2！\n\n" +
            "感谢你的加入。选择你的城镇，召集你的公会，在Aresden 与 Elvine 的战争中为你的阵营而战。\n\n" +
            "每次更新的更新日志都会显示在这里。\n\n" +
            "战场上见。",
        },
    };
}
