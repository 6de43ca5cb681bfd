/*
 * Entry point for the setup program. Main reads the first argument to pick a command-line helper,
 * a headless install or the setup window, and these checks run in a fixed order. The --identify
 * and --apply helpers run first and return before any window styling or the single-instance mutex.
 * --shots runs after visual styles are enabled but still before the mutex. --fast-install,
 * --install and the normal window run only in the process that owns the mutex. Strings holds every
 * UI text in three languages. Its static Lang field picks the column that Get returns, and
 * Identify.Describe overwrites that field whenever it runs.
 */
using System;
using System.Windows.Forms;

/// <summary>
/// Each branch matches both the flag in args[0] and a minimum argument count. A recognised flag
/// with too few arguments is not rejected: it falls through to the later checks and, in the end,
/// opens the setup window.
/// </summary>
static class Program {
    /// <summary>
    /// Kept in a static field so the mutex stays reachable for the whole run. If it were a local
    /// that Main no longer used, the garbage collector could reclaim it while the form is open, and
    /// a second setup could then start.
    /// </summary>
    static System.Threading.Mutex one;
    /// <summary>
    /// Windows Forms expects the UI thread to be a single-threaded apartment, which common dialogs
    /// and COM-based controls rely on.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        // Debug helper: print how a file would be identified, then exit.
        if (args.Length == 2 && args[0] == "--identify") {
            // Describe is called with "en", so as a side effect Strings.Lang becomes "en". For
            // example, an OBB that has level1, matches no marker set and reports a Unity version
            // starting with "2018." gets Error "gofigure". It prints "✖ this is Teen Titans GO
            // Figure! (the 2nd game), not supported yet".
            Console.WriteLine(Identify.Describe(Identify.Run(args[1]), "en"));
            // Returns before the mutex is created, so this helper can run while a setup window is
            // already open.
            return;
        }
        // Debug helper (hidden): apply one conversion step to an extracted tree.
        if (args.Length == 4 && args[0] == "--apply") {
            // Needs exactly four arguments. The three after the flag are passed in order, and each
            // progress line goes straight to the console through Console.WriteLine. With any other
            // count, "--apply" falls through to the later branches.
            Layer.Apply(args[1], args[2], args[3], Console.WriteLine);
            return;
        }
        // Must run before any control is created to take effect. The two helpers above create no
        // windows, so they can skip it, but --shots and the setup window need it.
        Application.EnableVisualStyles();
        // Debug helper: save screenshots of the installer pages.
        if (args.Length >= 3 && args[0] == "--shots") {
            // The fourth argument is optional: "--shots a b" passes null as the third parameter,
            // and "--shots a b c" passes "c".
            SetupForm.Shots(args[1], args[2], args.Length > 3 ? args[3] : null);
            return;
        }
        // Set by the Mutex constructor: true only when this call created the named mutex, and
        // therefore owns it, since initiallyOwned is true.
        bool fresh;
        // The name has no "Global\" prefix, so Windows places it in the session-local namespace.
        // Only setups started in the same logon session block each other.
        one = new System.Threading.Mutex(true, @"TheTeenyRecompSetup", out fresh);
        if (!fresh) {
            // This message is fixed in English and Portuguese and does not go through Strings, so
            // it shows the same text whatever Lang holds.
            MessageBox.Show("Another TheTeenyRecomp setup is already running. / Outra instalação do TheTeenyRecomp já está aberta.");
            // The second instance just exits. It never owned the mutex, so it has nothing to
            // release.
            return;
        }
        // Headless mode (used for testing).
        if (args.Length >= 4 && args[0] == "--fast-install") {
            // A lone "-" stands for "not given" and becomes null, both for args[2] and for the
            // optional args[4]. Texture compression is on only when args[5] is exactly "dxt". For
            // example, "--fast-install a - c" calls Fast("a", null, "c", null, false, …). Log
            // lines go to Console.Out, and values passed to the last callback are discarded.
            Pipeline.Fast(args[1], args[2] == "-" ? null : args[2], args[3],
                args.Length > 4 && args[4] != "-" ? args[4] : null,
                args.Length > 5 && args[5] == "dxt", Console.Out.WriteLine, v => { });
            // Returns before Application.Run, so no window appears in headless mode. The mutex
            // stays owned until the process exits.
            return;
        }
        // Unlike --fast-install, only args[2] treats "-" as null. args[4] and args[5] are passed
        // on as written, so a "-" there reaches Pipeline.Run as the literal string "-".
        if (args.Length >= 4 && args[0] == "--install") {
            // The same console logger and a no-op second callback as the fast path, so the full
            // install can run without any window.
            Pipeline.Run(args[1], args[2] == "-" ? null : args[2], args[3],
                args.Length > 4 ? args[4] : null, args.Length > 5 ? args[5] : null,
                Console.WriteLine, v => { });
            // Reached only by the process that owns the mutex, so two headless installs cannot run
            // at the same time in one session.
            return;
        }
        // Blocks until the setup window closes. Main then returns, and the mutex is released with
        // the process.
        Application.Run(new SetupForm());
    }
}

// UI strings: English, Brazilian Portuguese, Spanish.
static class Strings {
    /// <summary>
    /// Worked out once, when the class is first used, from the two-letter UI language: "es" keeps
    /// "es", "pt" keeps "pt", and any other culture, such as French, falls back to "en".
    /// Identify.Describe assigns it again from its lang argument.
    /// </summary>
    public static string Lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es"
        : (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt" ? "pt" : "en");

    /// <summary>
    /// Each value is an array in the order Portuguese, English, Spanish, which differs from the
    /// order of the names in Lang, and Get relies on that order. Every entry needs all three items.
    /// Texts with {0} or {1} are format strings that the caller fills in. "updsame" uses only {1},
    /// so callers still have to pass two arguments for it to format. The ** pairs in "t2" are
    /// stored as plain characters here.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string[]> S = new System.Collections.Generic.Dictionary<string, string[]> {
        {"title", new[]{"Instalação do TheTeenyRecomp","TheTeenyRecomp setup","Instalación de TheTeenyRecomp"}},
        {"step", new[]{"Passo {0} de {1}","Step {0} of {1}","Paso {0} de {1}"}},
        {"next", new[]{"Avançar  ›","Next  ›","Siguiente  ›"}},
        {"back", new[]{"‹  Voltar","‹  Back","‹  Atrás"}},

        {"h0", new[]{"Bem-vindo!","Welcome!","¡Bienvenido!"}},
            {"t0", new[]{"Este instalador monta a versão para computador do Teeny Titans (Os Mini Titãs) a partir da sua própria cópia do jogo de Android.\n\nEscolha o idioma deste instalador:","This setup builds the computer version of Teen Titans GO! Teeny Titans from your own copy of the Android game.\n\nChoose the language of this setup:","Este instalador arma la versión para computadora de Teen Titans GO! Teeny Titans a partir de tu propia copia del juego de Android.\n\nElige el idioma de este instalador:"}},

        {"h1", new[]{"Arquivos do jogo","Game files","Archivos del juego"}},
            {"t1", new[]{"Escolha o APK do jogo (versão 1.2.7). Se for o APK original da loja, escolha também o OBB, que fica no celular em Android/obb/com.turner.ttgfigures/. O APK do Teeny Titans Recomp já traz tudo e não precisa de OBB.","Choose the game APK (version 1.2.7). If it is the original store APK, also choose the OBB, found on the phone in Android/obb/com.turner.ttgfigures/. The Teeny Titans Recomp APK already has everything and needs no OBB.","Elige el APK del juego (versión 1.2.7). Si es el APK original de la tienda, elige también el OBB, que está en el teléfono en Android/obb/com.turner.ttgfigures/. El APK de Teeny Titans Recomp ya trae todo y no necesita OBB."}},
            {"apk", new[]{"APK do jogo:","Game APK:","APK del juego:"}},
            {"obb", new[]{"OBB (só para o APK original):","OBB (only for the original APK):","OBB (solo para el APK original):"}},
            {"browse", new[]{"Procurar…","Browse…","Buscar…"}},

        {"h2", new[]{"Sobre o projeto TheTeenyRecomp","About the TheTeenyRecomp project","Sobre el proyecto TheTeenyRecomp"}},
            {"t2", new[]{
                "**TheTeenyRecomp** é um projeto de fãs, gratuito e sem fins lucrativos, criado com o objetivo de preservar e tornar jogável no computador o game **Teeny Titans** (Mini Titãs), que foi removido das lojas de aplicativos para dispositivos móveis.\n\nO projeto utiliza um processo de **recompilação do jogo original**, permitindo que ele seja executado em computadores. Para isso, é necessário que o próprio usuário forneça uma cópia original do jogo, a partir da qual o instalador prepara e monta a versão para PC. **O projeto não inclui nem distribui os arquivos originais do jogo.**\n\nEste é um projeto independente, sem vínculo oficial ou apoio da Cartoon Network, Warner Bros. Discovery, DC ou Grumpyface Studios.\n\nTodos os direitos sobre o jogo original, incluindo seus personagens, nomes, marcas, imagens e demais elementos protegidos, pertencem aos respectivos detentores.\n\n**Importante:** este projeto tem finalidade de preservação e não substitui a propriedade dos arquivos originais. Não compartilhe o jogo recompilado, os arquivos extraídos ou qualquer outro conteúdo protegido por direitos autorais por meio deste projeto.",
                "**TheTeenyRecomp** is a free, non-profit fan project created to preserve the game **Teeny Titans** and make it playable on computers, after it was removed from the mobile app stores.\n\nThe project uses a process of **recompiling the original game**, which lets it run on computers. For that, users must provide their own original copy of the game, from which the setup prepares and builds the PC version. **The project does not include or distribute the original game files.**\n\nThis is an independent project, with no official affiliation or support from Cartoon Network, Warner Bros. Discovery, DC or Grumpyface Studios.\n\nAll rights to the original game, including its characters, names, trademarks, images and other protected elements, belong to their respective owners.\n\n**Important:** this project is meant for preservation and does not replace owning the original files. Do not share the recompiled game, the extracted files or any other copyrighted content through this project.",
                "**TheTeenyRecomp** es un proyecto de fans, gratuito y sin fines de lucro, creado con el objetivo de preservar y hacer jugable en la computadora el juego **Teeny Titans** (Mini Titanes), que fue retirado de las tiendas de aplicaciones para dispositivos móviles.\n\nEl proyecto utiliza un proceso de **recompilación del juego original**, que permite ejecutarlo en computadoras. Para ello, es necesario que el propio usuario proporcione una copia original del juego, a partir de la cual el instalador prepara y arma la versión para PC. **El proyecto no incluye ni distribuye los archivos originales del juego.**\n\nEste es un proyecto independiente, sin vínculo oficial ni apoyo de Cartoon Network, Warner Bros. Discovery, DC o Grumpyface Studios.\n\nTodos los derechos sobre el juego original, incluidos sus personajes, nombres, marcas, imágenes y demás elementos protegidos, pertenecen a sus respectivos titulares.\n\n**Importante:** este proyecto tiene fines de preservación y no sustituye la propiedad de los archivos originales. No compartas el juego recompilado, los archivos extraídos ni ningún otro contenido protegido por derechos de autor a través de este proyecto."}},
            {"agree", new[]{"Li e entendi","I have read and understood","Lo leí y lo entiendo"}},

        {"h3", new[]{"Idioma do jogo","Game language","Idioma del juego"}},
            {"t3", new[]{"Em qual idioma o jogo deve abrir?","Which language should the game open in?","¿En qué idioma debe abrirse el juego?"}},
            {"syslang", new[]{"Igual ao do Windows","Same as Windows","Igual que Windows"}},

        {"h4", new[]{"Onde instalar","Install location","Dónde instalar"}},
            {"t4", new[]{"Pasta do jogo:","Game folder:","Carpeta del juego:"}},
            {"t4b", new[]{
                "• O jogo ocupa cerca de 2,3 GB. Deixe uns 12 GB livres para os arquivos temporários (e a Unity, se ainda não tiver).\n• A instalação leva em torno de 1 hora e precisa de internet para baixar o AssetRipper e a Unity 2017.4 dos sites oficiais, se não estiverem no computador.\n• A Unity precisa de uma licença Personal gratuita. Se este computador ainda não tiver, o instalador abre a janela de login da Unity logo no começo: entre com a sua conta Unity (gratuita), escolha Unity Personal, e o resto continua sozinho.",
                "• The game takes about 2.3 GB. Keep about 12 GB free for temporary files (and Unity, if you don't have it yet).\n• Installing takes about 1 hour and needs internet to download AssetRipper and Unity 2017.4 from their official sites, if they are not on the computer.\n• Unity needs a free Personal license. If this computer does not have one yet, the setup opens Unity's sign-in window right at the start: sign in with your (free) Unity account, choose Unity Personal, and the rest continues on its own.",
                "• El juego ocupa unos 2,3 GB. Deja unos 12 GB libres para los archivos temporales (y Unity, si aún no la tienes).\n• La instalación tarda alrededor de 1 hora y necesita internet para descargar AssetRipper y Unity 2017.4 de sus sitios oficiales, si no están en la computadora.\n• Unity necesita una licencia Personal gratuita. Si esta computadora aún no la tiene, el instalador abre la ventana de inicio de sesión de Unity al principio: entra con tu cuenta de Unity (gratuita), elige Unity Personal, y el resto sigue solo."}},
            {"install", new[]{"Instalar","Install","Instalar"}},

        {"h5", new[]{"Instalando…","Installing…","Instalando…"}},
            {"t5", new[]{"Pode deixar o computador trabalhando. Não feche esta janela.","You can leave the computer working. Do not close this window.","Puedes dejar la computadora trabajando. No cierres esta ventana."}},
            {"s0", new[]{"Preparando a Unity 2017.4 e a licença gratuita","Preparing Unity 2017.4 and the free license","Preparando Unity 2017.4 y la licencia gratuita"}},
            {"lic", new[]{"A Unity abriu uma janela: entre com a sua conta Unity (gratuita) e escolha Unity Personal. Quando terminar, a instalação continua sozinha.","Unity opened a window: sign in with your (free) Unity account and choose Unity Personal. When you finish, setup continues on its own.","Unity abrió una ventana: entra con tu cuenta de Unity (gratuita) y elige Unity Personal. Cuando termines, la instalación sigue sola."}},
            {"s1", new[]{"Abrindo os arquivos do jogo","Opening the game files","Abriendo los archivos del juego"}},
            {"s2", new[]{"Extraindo o jogo com o AssetRipper","Extracting the game with AssetRipper","Extrayendo el juego con AssetRipper"}},
            {"s3", new[]{"Preparando o projeto na Unity (a parte mais longa)","Preparing the project in Unity (the longest part)","Preparando el proyecto en Unity (la parte más larga)"}},
            {"s4", new[]{"Aplicando as mudanças do port","Applying the port changes","Aplicando los cambios del port"}},
            {"s5", new[]{"Montando o jogo e copiando para a pasta","Building the game and copying it to the folder","Armando el juego y copiándolo a la carpeta"}},
            {"t4f", new[]{"• Instalação rápida: leva poucos minutos e não precisa de internet nem da Unity.\n• Deixe uns 4 GB livres durante a instalação.","• Quick install: it takes a few minutes and needs neither internet nor Unity.\n• Keep about 4 GB free during the installation.","• Instalación rápida: tarda pocos minutos y no necesita internet ni Unity.\n• Deja unos 4 GB libres durante la instalación."}},
            {"dxt", new[]{"Texturas comprimidas (recomendado): o jogo fica com cerca de 1 GB e mais leve para PCs modestos. Desmarque para a qualidade máxima (cerca de 2,3 GB).",
                          "Compressed textures (recommended): the game takes about 1 GB and runs lighter on modest PCs. Untick for maximum quality (about 2.3 GB).",
                          "Texturas comprimidas (recomendado): el juego ocupa cerca de 1 GB y es más liviano en PC modestas. Desmarca para la máxima calidad (cerca de 2,3 GB)."}},
            {"upd", new[]{"Atualização: o TheTeenyRecomp {0} desta pasta vai para a versão {1} (os arquivos antigos do jogo são trocados). O seu progresso fica salvo em Documentos e não é tocado.",
                          "Update: the TheTeenyRecomp {0} in this folder goes to version {1} (the old game files are replaced). Your progress is saved in Documents and is not touched.",
                          "Actualización: el TheTeenyRecomp {0} de esta carpeta pasa a la versión {1} (se reemplazan los archivos antiguos del juego). Tu progreso está guardado en Documentos y no se toca."}},
            {"updbtn", new[]{"Atualizar o jogo…","Update the game…","Actualizar el juego…"}},
            {"updpick", new[]{"Escolha a pasta do TheTeenyRecomp instalado (a que tem o TeenyTitans.exe).",
                              "Choose the folder of the installed TheTeenyRecomp (the one with TeenyTitans.exe).",
                              "Elige la carpeta del TheTeenyRecomp instalado (la que tiene TeenyTitans.exe)."}},
            {"updnone", new[]{"Não há um TheTeenyRecomp instalado nesta pasta (falta o TeenyTitans.exe ou a pasta TeenyTitans_Data).",
                              "There is no TheTeenyRecomp installed in this folder (TeenyTitans.exe or the TeenyTitans_Data folder is missing).",
                              "No hay un TheTeenyRecomp instalado en esta carpeta (falta TeenyTitans.exe o la carpeta TeenyTitans_Data)."}},
            {"updask", new[]{"Encontrado: TheTeenyRecomp {0}.\nNova versão: {1}.\n\nInstalar a atualização? O seu progresso (save) é mantido.",
                             "Found: TheTeenyRecomp {0}.\nNew version: {1}.\n\nInstall the update? Your progress (save) is kept.",
                             "Encontrado: TheTeenyRecomp {0}.\nNueva versión: {1}.\n\n¿Instalar la actualización? Tu progreso (partida guardada) se mantiene."}},
            {"updsame", new[]{"Este TheTeenyRecomp já está na versão {1}.\n\nReinstalar mesmo assim? O seu progresso (save) é mantido.",
                              "This TheTeenyRecomp is already at version {1}.\n\nReinstall anyway? Your progress (save) is kept.",
                              "Este TheTeenyRecomp ya está en la versión {1}.\n\n¿Reinstalar de todos modos? Tu progreso (partida guardada) se mantiene."}},
            {"update", new[]{"Atualizar","Update","Actualizar"}},
            {"f0", new[]{"Abrindo os arquivos do jogo","Opening the game files","Abriendo los archivos del juego"}},
            {"f1", new[]{"Convertendo o jogo para PC","Converting the game for PC","Convirtiendo el juego para PC"}},
            {"f2", new[]{"Copiando o jogo para a pasta","Copying the game to the folder","Copiando el juego a la carpeta"}},
            {"fail", new[]{"A instalação parou com um erro. O registro completo está em setup-log.txt, na pasta do jogo; mande esse arquivo junto se for pedir ajuda.",
                           "Setup stopped with an error. The full log is in setup-log.txt in the game folder; send that file if you ask for help.",
                           "La instalación se detuvo con un error. El registro completo está en setup-log.txt, en la carpeta del juego; envía ese archivo si pides ayuda."}},

        {"h6", new[]{"Pronto!","All done!","¡Listo!"}},
            {"done", new[]{"O Teeny Titans foi instalado. Divirta-se!","Teeny Titans is installed. Have fun!","Teeny Titans está instalado. ¡Diviértete!"}},

        {"hasunity", new[]{"Já tenho a Unity 2017.4.36f1 instalada (escolha o Unity.exe):","I already have Unity 2017.4.36f1 (choose its Unity.exe):","Ya tengo Unity 2017.4.36f1 (elige su Unity.exe):"}},
        {"unityok", new[]{"✔ Unity 2017.4.36f1 encontrada","✔ Unity 2017.4.36f1 found","✔ Unity 2017.4.36f1 encontrada"}},
        {"unitybad", new[]{"✖ Este não é o Unity.exe da versão 2017.4.36f1","✖ This is not the Unity.exe of version 2017.4.36f1","✖ Este no es el Unity.exe de la versión 2017.4.36f1"}},

        {"shortcut", new[]{"Criar atalho na área de trabalho","Create a desktop shortcut","Crear un acceso directo en el escritorio"}},
        {"play", new[]{"Abrir o jogo","Open the game","Abrir el juego"}},
        {"close", new[]{"Fechar","Close","Cerrar"}},

        {"unknown", new[]{"arquivo não reconhecido","file not recognized","archivo no reconocido"}},
        {"badver", new[]{"versão não suportada, use a 1.2.7","unsupported version, use 1.2.7","versión no soportada, usa la 1.2.7"}},
        {"modded", new[]{"APK modificado desconhecido","unknown modified APK","APK modificado desconocido"}},
        {"moddedok", new[]{"modificado (instalação rápida)","modified (quick install)","modificado (instalación rápida)"}},
        {"moddedfast", new[]{"arquivo modificado: só funciona na instalação rápida (shell.zip ao lado do Setup.exe)","modified file: works only with the quick install (shell.zip next to Setup.exe)","archivo modificado: solo funciona con la instalación rápida (shell.zip junto a Setup.exe)"}},
        {"gofigure", new[]{"este é o Teen Titans GO Figure! (2º jogo), ainda não suportado","this is Teen Titans GO Figure! (the 2nd game), not supported yet","este es Teen Titans GO Figure! (2º juego), aún no soportado"}},
        {"needobb", new[]{"falta o OBB","the OBB is missing","falta el OBB"}},
    };
    /// <summary>
    /// Looks up the text for key in the column chosen by the current Lang. It reads Lang on every
    /// call, so a change by Identify.Describe affects all later lookups.
    /// </summary>
    public static string Get(string key) {
        // The indexer throws KeyNotFoundException for a key that is not in S. There is no fallback
        // text.
        string[] a = S[key];
        // Only "en" maps to index 1 and only "es" maps to index 2. Any other value, "pt" included,
        // selects index 0, which is Portuguese. For example, with Lang set to "es", Get("close")
        // returns "Cerrar".
        return a[Lang == "en" ? 1 : (Lang == "es" ? 2 : 0)];
    }
}
