/*
 * Supplies the launcher's user-facing text in English, Vietnamese, Japanese and Simplified Chinese
 * from in-memory tables keyed by dotted names. The Language setter narrows any value to one of the
 * four supported codes and raises change notifications so bound views re-read their strings. The
 * indexer resolves a key through the chosen table, then English, then the key itself, and F fills
 * numbered placeholders with string.Format. The tables are static and one shared Instance is
 * exposed, so callers using Instance all see the same language.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TorvaBex.Launcher;

/// <summary>
/// Implements INotifyPropertyChanged only to tell bindings when the language switches; no code here
/// modifies the text tables after they are built.
/// </summary>
public sealed class L10n : INotifyPropertyChanged
{
    /// <summary>
    /// A single shared object, so a language set through it is seen by every caller that reads text
    /// through Instance.
    /// </summary>
    public static L10n Instance { get; } = new();

    /// <summary>
    /// Starts as English. Assigning this field directly raises no notification, so language changes
    /// go through the Language property.
    /// </summary>
    private string _language = "en";
    public string Language
    {
        get => _language;
        set
        {
            // Matching is exact and case-sensitive: vi, ja and zh-CN are kept, while anything
            // else, including null, VI, zh-cn or fr, becomes en.
            _language = value is "vi" or "ja" or "zh-CN" ? value : "en";
            // Item[] is the property name WPF uses for indexer bindings, so raising it refreshes
            // every binding to this[key] in the new language. It fires even when the value did not
            // change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            // Raised separately so that bindings to Language itself also update.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        }
    }

    /// <summary>
    /// Handlers run synchronously on the thread that sets Language, before the setter returns.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Lookup falls back twice. A key missing from the current table uses the English text, and a
    /// key missing from English returns the key itself, so the UI shows the raw name, for example
    /// menu.unknown, instead of failing.
    /// </summary>
    public string this[string key] => _language switch
    {
        "vi" => Vi.GetValueOrDefault(key, En.GetValueOrDefault(key, key)),
        "ja" => Ja.GetValueOrDefault(key, En.GetValueOrDefault(key, key)),
        "zh-CN" => Zh.GetValueOrDefault(key, En.GetValueOrDefault(key, key)),
        _ => En.GetValueOrDefault(key, key)
    };

    /// <summary>
    /// The localized pattern is formatted with the current culture. Placeholders pick arguments by
    /// index, so a translation may reorder them. Example: F("eta.minutes", 3) in English gives
    /// "about 3 min". A pattern naming an index beyond the supplied arguments throws
    /// FormatException, while an unknown key contains no placeholders and ignores its arguments.
    /// </summary>
    public string F(string key, params object[] args) => string.Format(this[key], args);

    /// <summary>
    /// Vietnamese table, holding the same keys as the English one. Each entry must keep the same
    /// placeholder numbers as its English counterpart, because F passes callers' arguments in one
    /// order for every language.
    /// </summary>
    private static readonly Dictionary<string, string> Vi = new()
    {
        ["app.title"] = "Tiktok Night Club",
        ["state.checking"] = "Đang kiểm tra bản mới",
        ["state.firstInstall"] = "Tải {1} để cài bản {0}",
        ["state.firstInstall.sub"] = "Cần {0} trống · {1} còn {2}",
        ["state.downloading"] = "Đang tải bản {0}",
        ["state.downloading.sub"] = "Còn {0} · {1}",
        ["state.patching"] = "Đang cài đặt bản {0}",
        ["state.patching.sub"] = "Còn {0}",
        ["state.installing"] = "Đang cài đặt bản {0}",
        ["state.installing.sub"] = "{0}% · {1}",
        ["state.ready"] = "Sẵn sàng lên sóng",
        ["state.ready.sub"] = "{0} · phát hành {1}",
        ["state.outdated"] = "Cần cập nhật để vào được",
        ["state.outdated.sub"] = "Máy chủ không còn nhận bản {0}",
        ["state.netError"] = "Mất kết nối tới máy chủ",
        ["state.netError.sub"] = "Đã tải {0} · thử lại sau {1} giây",
        ["state.updateError"] = "Không thể xác minh bản cập nhật",
        ["state.updateError.sub"] = "Xem nhật ký, rồi tải lại launcher từ trang chính thức",
        ["state.installError"] = "Không thể hoàn tất cài đặt",
        ["state.installError.sub"] = "Kiểm tra quyền ghi hoặc xem nhật ký, rồi thử lại",
        ["state.diskFull"] = "Cần thêm {0} trên {1}",
        ["state.diskFull.sub"] = "Đổi thư mục cài đặt",
        ["state.playing"] = "Game đang chạy",
        ["state.playing.sub"] = "Đóng game để cập nhật lần sau",
        ["state.paused"] = "Đã tạm dừng",
        ["state.paused.sub"] = "Đã tải {0}, bấm Tiếp tục để tải nốt",
        ["btn.play"] = "Chơi",
        ["btn.install"] = "Cài đặt",
        ["btn.update"] = "Cập nhật",
        ["btn.retry"] = "Thử lại",
        ["btn.recheck"] = "Kiểm tra lại",
        ["btn.minimize"] = "Thu nhỏ",
        ["btn.resume"] = "Tiếp tục",
        ["eta.minutes"] = "khoảng {0} phút",
        ["eta.underMinute"] = "dưới 1 phút",
        ["install.location"] = "NƠI CÀI GAME",
        ["install.pathName"] = "Đường dẫn cài đặt: {0}",
        ["install.open"] = "Mở",
        ["install.openTip"] = "Mở thư mục game",
        ["install.change"] = "Đổi",
        ["install.changeTip"] = "Chọn nơi cài đặt khác",
        ["menu.pause"] = "Tạm dừng",
        ["menu.repair"] = "Sửa lỗi cài đặt",
        ["menu.openFolder"] = "Mở thư mục game",
        ["menu.changeDir"] = "Đổi nơi cài đặt",
        ["menu.viewLog"] = "Xem nhật ký",
        ["menu.about"] = "Về launcher",
        ["confirm.minimizeTitle"] = "Đang cập nhật",
        ["confirm.minimizeBody"] = "Đang cập nhật. Thu nhỏ xuống khay hệ thống?",
        ["toast.ready"] = "Sẵn sàng lên sóng",
        ["toast.readyBody"] = "Bản {0} đã cài xong. Bấm để mở launcher.",
        ["repair.done"] = "Đã kiểm tra xong, mọi file đều lành lặn",
        ["repair.fixed"] = "Đã sửa xong {0} file hỏng",
        ["about.body"] = "TorvaBex Launcher {0}"
    };

    /// <summary>
    /// English table, which is also the fallback for any key the selected table lacks. Its
    /// placeholder numbering fixes the argument order callers use; state.firstInstall already names
    /// {1} before {0}, so sentence word order and argument order are independent.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["app.title"] = "Tiktok Night Club",
        ["state.checking"] = "Checking for updates",
        ["state.firstInstall"] = "Download {1} to install version {0}",
        ["state.firstInstall.sub"] = "Needs {0} free · {1} has {2}",
        ["state.downloading"] = "Downloading version {0}",
        ["state.downloading.sub"] = "{0} left · {1}",
        ["state.patching"] = "Installing version {0}",
        ["state.patching.sub"] = "{0} left",
        ["state.installing"] = "Installing version {0}",
        ["state.installing.sub"] = "{0}% · {1}",
        ["state.ready"] = "Ready to go live",
        ["state.ready.sub"] = "{0} · released {1}",
        ["state.outdated"] = "Update required to play",
        ["state.outdated.sub"] = "The server no longer accepts version {0}",
        ["state.netError"] = "Lost connection to the server",
        ["state.netError.sub"] = "{0} downloaded · retrying in {1} s",
        ["state.updateError"] = "Could not verify the update",
        ["state.updateError.sub"] = "View the log, then download the launcher again from the official site",
        ["state.installError"] = "Could not finish the installation",
        ["state.installError.sub"] = "Check write access or view the log, then retry",
        ["state.diskFull"] = "Needs {0} more on {1}",
        ["state.diskFull.sub"] = "Change the install folder",
        ["state.playing"] = "Game is running",
        ["state.playing.sub"] = "Close the game to update next time",
        ["state.paused"] = "Paused",
        ["state.paused.sub"] = "{0} downloaded, press Resume to finish",
        ["btn.play"] = "Play",
        ["btn.install"] = "Install",
        ["btn.update"] = "Update",
        ["btn.retry"] = "Retry",
        ["btn.recheck"] = "Check again",
        ["btn.minimize"] = "Minimize",
        ["btn.resume"] = "Resume",
        ["eta.minutes"] = "about {0} min",
        ["eta.underMinute"] = "under a minute",
        ["install.location"] = "GAME LOCATION",
        ["install.pathName"] = "Install path: {0}",
        ["install.open"] = "Open",
        ["install.openTip"] = "Open the game folder",
        ["install.change"] = "Change",
        ["install.changeTip"] = "Choose a different install location",
        ["menu.pause"] = "Pause",
        ["menu.repair"] = "Repair install",
        ["menu.openFolder"] = "Open game folder",
        ["menu.changeDir"] = "Change install location",
        ["menu.viewLog"] = "View log",
        ["menu.about"] = "About the launcher",
        ["confirm.minimizeTitle"] = "Update in progress",
        ["confirm.minimizeBody"] = "Still updating. Minimize to the system tray?",
        ["toast.ready"] = "Ready to go live",
        ["toast.readyBody"] = "Version {0} is installed. Click to open the launcher.",
        ["repair.done"] = "Scan finished, every file is intact",
        ["repair.fixed"] = "Repaired {0} damaged files",
        ["about.body"] = "TorvaBex Launcher {0}"
    };

    /// <summary>
    /// Japanese table. Entries such as state.diskFull and state.firstInstall place {1} ahead of {0}
    /// to fit the sentence, which works because formatting is by index, not by position.
    /// </summary>
    private static readonly Dictionary<string, string> Ja = new()
    {
        ["app.title"] = "Tiktok Night Club",
        ["state.checking"] = "アップデートを確認中",
        ["state.firstInstall"] = "{1} をダウンロードしてバージョン {0} をインストール",
        ["state.firstInstall.sub"] = "必要な空き容量 {0} · {1} の空き {2}",
        ["state.downloading"] = "バージョン {0} をダウンロード中",
        ["state.downloading.sub"] = "残り {0} · {1}",
        ["state.patching"] = "バージョン {0} をインストール中",
        ["state.patching.sub"] = "残り {0}",
        ["state.installing"] = "バージョン {0} をインストール中",
        ["state.installing.sub"] = "{0}% · {1}",
        ["state.ready"] = "配信の準備完了",
        ["state.ready.sub"] = "{0} · リリース {1}",
        ["state.outdated"] = "プレイにはアップデートが必要です",
        ["state.outdated.sub"] = "サーバーはバージョン {0} を受け付けなくなりました",
        ["state.netError"] = "サーバーとの接続が切れました",
        ["state.netError.sub"] = "{0} ダウンロード済み · {1} 秒後に再試行",
        ["state.updateError"] = "アップデートを検証できませんでした",
        ["state.updateError.sub"] = "ログを確認し、公式サイトからランチャーを再ダウンロードしてください",
        ["state.installError"] = "インストールを完了できませんでした",
        ["state.installError.sub"] = "書き込み権限を確認するかログを見て、もう一度お試しください",
        ["state.diskFull"] = "{1} にあと {0} の空きが必要です",
        ["state.diskFull.sub"] = "インストール先を変更してください",
        ["state.playing"] = "ゲーム実行中",
        ["state.playing.sub"] = "次回更新するにはゲームを閉じてください",
        ["state.paused"] = "一時停止中",
        ["state.paused.sub"] = "{0} ダウンロード済み、再開を押して完了してください",
        ["btn.play"] = "プレイ",
        ["btn.install"] = "インストール",
        ["btn.update"] = "アップデート",
        ["btn.retry"] = "再試行",
        ["btn.recheck"] = "再確認",
        ["btn.minimize"] = "最小化",
        ["btn.resume"] = "再開",
        ["eta.minutes"] = "約 {0} 分",
        ["eta.underMinute"] = "1 分未満",
        ["install.location"] = "インストール先",
        ["install.pathName"] = "インストールパス: {0}",
        ["install.open"] = "開く",
        ["install.openTip"] = "ゲームフォルダーを開く",
        ["install.change"] = "変更",
        ["install.changeTip"] = "別のインストール先を選ぶ",
        ["menu.pause"] = "一時停止",
        ["menu.repair"] = "インストールを修復",
        ["menu.openFolder"] = "ゲームフォルダーを開く",
        ["menu.changeDir"] = "インストール先を変更",
        ["menu.viewLog"] = "ログを見る",
        ["menu.about"] = "ランチャーについて",
        ["confirm.minimizeTitle"] = "アップデート中",
        ["confirm.minimizeBody"] = "まだ更新中です。システムトレイに最小化しますか？",
        ["toast.ready"] = "配信の準備完了",
        ["toast.readyBody"] = "バージョン {0} のインストールが完了しました。クリックしてランチャーを開きます。",
        ["repair.done"] = "チェック完了、すべてのファイルは正常です",
        ["repair.fixed"] = "破損ファイル {0} 件を修復しました",
        ["about.body"] = "TorvaBex Launcher {0}"
    };

    /// <summary>
    /// Simplified Chinese table, selected only by the exact code zh-CN; any other Chinese code is
    /// turned into en by the Language setter.
    /// </summary>
    private static readonly Dictionary<string, string> Zh = new()
    {
        ["app.title"] = "Tiktok Night Club",
        ["state.checking"] = "正在检查更新",
        ["state.firstInstall"] = "下载 {1} 以安装版本 {0}",
        ["state.firstInstall.sub"] = "需要 {0} 空间 · {1} 剩余 {2}",
        ["state.downloading"] = "正在下载版本 {0}",
        ["state.downloading.sub"] = "剩余 {0} · {1}",
        ["state.patching"] = "正在安装版本 {0}",
        ["state.patching.sub"] = "剩余 {0}",
        ["state.installing"] = "正在安装版本 {0}",
        ["state.installing.sub"] = "{0}% · {1}",
        ["state.ready"] = "准备开播",
        ["state.ready.sub"] = "{0} · 发布于 {1}",
        ["state.outdated"] = "需要更新才能进入",
        ["state.outdated.sub"] = "服务器不再接受版本 {0}",
        ["state.netError"] = "与服务器断开连接",
        ["state.netError.sub"] = "已下载 {0} · {1} 秒后重试",
        ["state.updateError"] = "无法验证更新",
        ["state.updateError.sub"] = "查看日志，然后从官方网站重新下载启动器",
        ["state.installError"] = "无法完成安装",
        ["state.installError.sub"] = "检查写入权限或查看日志，然后重试",
        ["state.diskFull"] = "{1} 还需要 {0} 空间",
        ["state.diskFull.sub"] = "更改安装文件夹",
        ["state.playing"] = "游戏运行中",
        ["state.playing.sub"] = "关闭游戏后下次更新",
        ["state.paused"] = "已暂停",
        ["state.paused.sub"] = "已下载 {0}，点击继续完成下载",
        ["btn.play"] = "开始游戏",
        ["btn.install"] = "安装",
        ["btn.update"] = "更新",
        ["btn.retry"] = "重试",
        ["btn.recheck"] = "重新检查",
        ["btn.minimize"] = "最小化",
        ["btn.resume"] = "继续",
        ["eta.minutes"] = "约 {0} 分钟",
        ["eta.underMinute"] = "不到 1 分钟",
        ["install.location"] = "游戏安装位置",
        ["install.pathName"] = "安装路径：{0}",
        ["install.open"] = "打开",
        ["install.openTip"] = "打开游戏文件夹",
        ["install.change"] = "更改",
        ["install.changeTip"] = "选择其他安装位置",
        ["menu.pause"] = "暂停",
        ["menu.repair"] = "修复安装",
        ["menu.openFolder"] = "打开游戏文件夹",
        ["menu.changeDir"] = "更改安装位置",
        ["menu.viewLog"] = "查看日志",
        ["menu.about"] = "关于启动器",
        ["confirm.minimizeTitle"] = "正在更新",
        ["confirm.minimizeBody"] = "更新仍在进行。最小化到系统托盘？",
        ["toast.ready"] = "准备开播",
        ["toast.readyBody"] = "版本 {0} 已安装完成。点击打开启动器。",
        ["repair.done"] = "检查完成，所有文件完好",
        ["repair.fixed"] = "已修复 {0} 个损坏文件",
        ["about.body"] = "TorvaBex Launcher {0}"
    };
}
