using Launcher.assets;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Launcher.classes {
  /// <summary>
  /// Auto-update do próprio launcher via shutdown & respawn.
  ///
  /// O update troca o exe em disco com o processo ainda vivo (Windows permite rename de
  /// um arquivo em execução) e relança. Em qualquer falha, o arquivo original é
  /// restaurado e o usuário continua na versão atual.
  /// </summary>
  internal static class SelfUpdater {
    /// <summary>
    /// Limite de segurança para o TOTAL do download. Garante que nunca se substitua o
    /// exe depois de um download interrompido.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);
    /// <summary>Tamanho mínimo aceitável do exe novo (PE pequeno = corrompido ou página de erro HTML).</summary>
    private const long MinimumSaneExeBytes = 10L * 1024 * 1024; // 10 MB

    /// <summary>
    /// Verifica se o remoto pede um update maior que a versão em execução.
    ///
    /// Compara só Major.Minor.Build: uma comparação completa com Revision -1 local seria
    /// verdadeira para qualquer versão publicada e re-executaria o update infinitamente.
    /// </summary>
    public static bool IsUpdateAvailable(Manifest manifest) {
      // Any missing field means no update. A signature alone cannot make an update happen without
      // URL and hash.
      if (manifest == null || string.IsNullOrEmpty(manifest.LauncherVersion) ||
          string.IsNullOrEmpty(manifest.LauncherUrl) || string.IsNullOrEmpty(manifest.LauncherSha256)) return false;

      // An unparsable version is logged and treated as no update, so a bad manifest never blocks
      // startup.
      if (!Version.TryParse(manifest.LauncherVersion, out var remote)) {
        Log.Error("LauncherVersion inválida no manifest: " + manifest.LauncherVersion);
        return false;
      }
      return Normalize(remote) > Normalize(App.CurrentVersion);
    }

    /// <summary>
    /// Returns true only after the new exe is in place and relaunched. On every false path, exePath
    /// holds the original exe, or the user has been told it could not be restored.
    /// </summary>
    public static async Task<bool> RunAsync(Manifest manifest, Action<string, int> reportProgress) {
      string exePath = Environment.ProcessPath;
      string exeDir = Path.GetDirectoryName(exePath);
      string exeName = Path.GetFileName(exePath);

      // Downloads e exes temporários ficam no workspace de update, fora da pasta do launcher.
      string workDir = ResolveWorkDir(exeDir);

      // Both names derive from the running exe's name, so two launchers with different names do
      // not clash in a shared workspace.
      string downloadPath = Path.Combine(workDir, exeName + ".download");
      string newPath = Path.Combine(workDir, exeName + ".new");
      // Stays null until the current exe is actually moved. The outer catch uses this to tell
      // whether a rollback is needed.
      string oldPath = null;

      try {
        Log.Info($"Update disponível: {App.CurrentVersionText} -> {manifest.LauncherVersion} ({manifest.LauncherUrl})");

        // 0. Assinatura do manifest primeiro: garante que sha256/url não foram adulterados.
        if (!VerifySignature(manifest)) {
          Log.Error("Assinatura do manifest INVÁLIDA. Update recusado.");
          ShowWarning("A atualização disponível não pôde ser verificada e foi recusada por segurança.\nO launcher continuará na versão atual.");
          return false;
        }

        // 0.5. Diagnóstico de escrita: se a pasta do exe não aceita escrita, falha rápido com
        //      mensagem útil (caso típico: exe em Program Files sem admin).
        if (!CanWriteTo(exeDir)) {
          Log.Error("Sem permissão de escrita em: " + exeDir);
          ShowWarning($"O launcher não tem permissão para se atualizar na pasta:\n{exeDir}\n\nMova o launcher para uma pasta sua (ex: Documentos) e abra novamente.");
          return false;
        }

        // 1. Baixa o pacote com o exe novo
        reportProgress?.Invoke("Baixando atualização...", 0);
        // The hash is computed while streaming, so the file on disk and the checked hash come from
        // the same bytes.
        string actualHash = await DownloadWithSha256Async(manifest.LauncherUrl, downloadPath, reportProgress, DownloadTimeout);

        // Checked only after the signature passed, so the expected hash itself is authenticated.
        if (!string.Equals(actualHash, manifest.LauncherSha256, StringComparison.OrdinalIgnoreCase)) {
          Log.Error($"SHA-256 não confere. Esperado: {manifest.LauncherSha256} | Obtido: {actualHash}");
          TryDelete(downloadPath);
          ShowWarning("O arquivo de atualização veio corrompido e foi descartado.\nO launcher continuará na versão atual e tentará de novo na próxima abertura.");
          return false;
        }
        Log.Info("Download ok, SHA-256 confere.");

        // 2. Extrai o exe de dentro do zip e valida
        reportProgress?.Invoke("Instalando atualização...", 100);
        // Extraction and validation run before the current exe is touched. A throw here reaches
        // the outer catch with oldPath still null, so no rollback runs.
        ExtractLauncherExe(downloadPath, newPath, exeName);
        TryDelete(downloadPath);
        ValidateNewExe(newPath, manifest.LauncherVersion);

        // 3. Captura a posição do ícone no desktop ANTES de mexer nos arquivos.
        DesktopIcons.POINT? iconPosition = DesktopIcons.TryGetIconPosition(exePath);

        // 4. Tira o exe ATUAL do caminho: primeiro tenta levar para o workspace;
        //    se não der, fica como .old oculto na própria pasta.
        oldPath = MoveCurrentExeAside(exePath, exeDir, exeName, workDir);

        // 5. Entra o exe novo no caminho original.
        try {
          // The new exe is moved, not copied, so a failed move leaves newPath intact for the
          // TryDelete below.
          await MoveWithRetryAsync(newPath, exePath);
        } catch (Exception moveEx) {
          Log.Error("Falha ao posicionar o exe novo; desfazendo a troca.", moveEx);
          TryDelete(newPath);
          // The rollback result decides which message is shown. On failure, the user is pointed to
          // a manual download because the exe may now exist only as .old.
          if (await RollbackAsync(oldPath, exePath)) {
            ShowWarning("Não foi possível concluir a atualização.\nO launcher continuará na versão atual e tentará de novo na próxima abertura.");
          } else {
            ShowWarning($"Não foi possível concluir a atualização e o launcher não conseguiu restaurar o arquivo original.\nBaixe o launcher novamente em: {Config.WebsiteUrl}");
          }
          return false;
        }

        // 6. Com o exe novo em exePath, restaura a posição do ícone.
        if (iconPosition.HasValue) {
          // Runs only after the new file occupies exePath, because the icon is looked up by that
          // path.
          await DesktopIcons.TryRestoreIconPositionAsync(exePath, iconPosition.Value);
        }

        // 7. Relança a versão nova.
        Log.Info($"Update {manifest.LauncherVersion} instalado. Relançando.");
        // The returned Process is disposed immediately. Only the launch matters, not the child
        // handle.
        using (Process.Start(new ProcessStartInfo {
          FileName = exePath,
          WorkingDirectory = exeDir,
          UseShellExecute = true,
        })) {
        }

        return true;
      } catch (Exception e) {
        Log.Error("Falha inesperada durante o update.", e);
        TryDelete(downloadPath);
        TryDelete(newPath);

        // Se o update já tinha tirado o exe antigo do caminho, restaura antes de desistir.
        if (oldPath != null && !File.Exists(exePath) && File.Exists(oldPath)) {
          await RollbackAsync(oldPath, exePath);
        }

        ShowWarning("Não foi possível atualizar o launcher.\nEle continuará na versão atual e tentará de novo na próxima abertura.");
        return false;
      }
    }

    /// <summary>
    /// Workspace privado de update em %LocalAppData%.
    /// Se não for gravável, cai para a própria pasta do exe.
    /// </summary>
    private static string ResolveWorkDir(string exeDir) {
      // Any failure, such as a missing profile or access denied, falls back to the exe folder.
      // MoveCurrentExeAside then skips its workspace branch.
      try {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               Config.ApplicationDataFolder, Config.SelfUpdateWorkFolder);
        Directory.CreateDirectory(dir);
        return dir;
      } catch {
        return exeDir;
      }
    }

    /// <summary>
    /// Tira o exe atual do caminho original: primeiro para o workspace, senão como .old oculto na própria pasta.
    /// </summary>
    private static string MoveCurrentExeAside(string exePath, string exeDir, string exeName, string workDir) {
      // Moving across volumes can throw. The catch then falls through to the same-folder .old, so
      // the exe is never deleted.
      if (!string.Equals(workDir, exeDir, StringComparison.OrdinalIgnoreCase)) {
        try {
          string stored = Path.Combine(workDir, exeName + ".old");
          // A stale .old that cannot be deleted is left alone, and a unique name with a ticks
          // suffix is used instead.
          if (File.Exists(stored) && !TryDelete(stored))
            stored = stored + "." + DateTime.Now.Ticks;
          File.Move(exePath, stored);
          return stored;
        } catch (Exception e) {
          // Leitores temporários, ACL, outro volume ou antivírus: NUNCA apagar o executável atual.
          Log.Info("Exe atual não pôde ir para o workspace (" + e.Message + ") — usando .old oculto na própria pasta.");
        }
      }
      string oldPath = Path.Combine(exeDir, exeName + ".old");
      // The blocking .old is renamed aside rather than overwritten, because File.Move without
      // overwrite throws if the target exists.
      if (File.Exists(oldPath) && !TryDelete(oldPath))
        File.Move(oldPath, oldPath + "." + DateTime.Now.Ticks);
      File.Move(exePath, oldPath);
      // A failure to hide the file is ignored. The file still works as a rollback source.
      try { File.SetAttributes(oldPath, File.GetAttributes(oldPath) | FileAttributes.Hidden); }
      catch { /* só cosmético */ }
      return oldPath;
    }

    /// <summary>Move o .old de volta para o caminho do exe (rollback), com retry curto. Retorna false se nem assim der.</summary>
    private static async Task<bool> RollbackAsync(string oldPath, string exePath) {
      // Ten tries with a 500 ms pause, about 5 s in all, before falling back to copying.
      for (var attempt = 0; attempt < 10; attempt++) {
        try {
          File.Move(oldPath, exePath);
          ClearAttributes(exePath);
          Log.Info("Rollback ok: exe restaurado.");
          return true;
        } catch {
          await Task.Delay(500);
        }
      }
      // Move bloqueado: pelo menos COPIA o original de volta.
      try {
        // A copy leaves oldPath in place, so the original survives even if later cleanup fails.
        File.Copy(oldPath, exePath, overwrite: true);
        ClearAttributes(exePath);
        Log.Info("Rollback por CÓPIA: exe restaurado (o .old fica para o cleanup do startup).");
        return true;
      } catch (Exception e) {
        Log.Error("ROLLBACK FALHOU — o exe ficou como .old: " + oldPath, e);
        return false;
      }
    }

    private static void ClearAttributes(string path) {
      try {
        File.SetAttributes(path, FileAttributes.Normal);
      } catch {
        // Cosmético: falha em remover o atributo não impede o launcher de abrir.
      }
    }

    /// <summary>
    /// O exe novo precisa ter a versão do manifest e parecer um PE legítimo.
    /// O SHA-256 já proíbe tampering no caminho do download; estas checagens são defesa em
    /// profundidade (página de erro HTML, zip errado, build desatualizada) — nunca substituir
    /// o exe atual por algo nitidamente inválido.
    /// </summary>
    private static void ValidateNewExe(string newPath, string expectedVersion) {
      var info = new FileInfo(newPath);
      // The floor is 10 MB (10 × 1024 × 1024 = 10,485,760 bytes). Anything smaller is rejected
      // before the PE header check.
      if (info.Length < MinimumSaneExeBytes) {
        throw new Exception($"Exe novo suspeito: apenas {info.Length} bytes.");
      }

      using (var stream = File.OpenRead(newPath)) {
        // Only the two-byte "MZ" DOS header is checked. Both reads run in order, so an empty or
        // short file fails here too.
        if (stream.ReadByte() != 'M' || stream.ReadByte() != 'Z') {
          throw new Exception("Exe novo não é um executável Windows válido.");
        }
      }

      string fileVersion = FileVersionInfo.GetVersionInfo(newPath).FileVersion;
      Log.Info($"Exe novo: {info.Length} bytes, FileVersion {fileVersion}");

      // The check is skipped if either version does not parse. A missing FileVersion does not
      // block the update; only a parsed mismatch does.
      if (Version.TryParse(fileVersion, out var diskVersion) &&
          Version.TryParse(expectedVersion, out var expected) &&
          Normalize(diskVersion) != Normalize(expected)) {
        throw new Exception($"Versão do exe novo ({fileVersion}) difere do manifest ({expectedVersion}).");
      }
    }

    /// <summary>
    /// Retry curto: watchers/scanners podem segurar o .new por uns segundos.
    /// </summary>
    private static async Task MoveWithRetryAsync(string source, string destination) {
      // Only IOException is retried. Other exceptions, and the IOException on the fourth try,
      // propagate to the caller's rollback.
      const int attempts = 4;
      for (int attempt = 1; attempt <= attempts; attempt++) {
        try {
          File.Move(source, destination);
          return;
        } catch (IOException) when (attempt < attempts) {
          await Task.Delay(500);
        }
      }
    }

    /// <summary>
    /// Normaliza uma versão para Major.Minor.Build ignorando o Revision. Compilação local
    /// pode sair com Revision -1: uma comparação completa daria
    /// mais-novo-que-tudo e travaria num loop de re-update.
    /// </summary>
    private static Version Normalize(Version version) {
      return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), 0);
    }

    // Chave pública P-256 usada para verificar a assinatura dos manifests.
    private const string LauncherPublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
      "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEoNTtM1ULvHAKLXtpsnqz8XNdz3Mh\n" +
      "Uo1IRKWLfcGXY0fhraHmDMM1W/lsIjX5IP5KBsZISOPfKi0hRmZQAW9sLQ==\n" +
      "-----END PUBLIC KEY-----";

    /// <summary>
    /// Verifica a assinatura ECDSA do objeto update do manifest. Conteúdo assinado:
    /// version + "\n" + url + "\n" + sha256. Manifest sem assinatura (ou assinado com outra
    /// chave) é rejeitado — a assinatura garante que o SHA-256 e a URL não foram trocados.
    /// </summary>
    private static bool VerifySignature(Manifest manifest) {
      try {
        if (string.IsNullOrEmpty(manifest.LauncherSignature)) return false;
        // This must match the signer's field order and "\n" separators byte for byte, encoded as
        // UTF-8.
        string signed = manifest.LauncherVersion + "\n" + manifest.LauncherUrl + "\n" + manifest.LauncherSha256;
        using (var ecdsa = ECDsa.Create()) {
          // Any malformed key, bad Base64 or import error goes to the catch and is treated as an
          // invalid signature.
          ecdsa.ImportFromPem(LauncherPublicKeyPem);
          return ecdsa.VerifyData(Encoding.UTF8.GetBytes(signed),
                                  Convert.FromBase64String(manifest.LauncherSignature),
                                  HashAlgorithmName.SHA256);
        }
      } catch (Exception e) {
        Log.Error("Erro ao verificar a assinatura do manifest.", e);
        return false;
      }
    }

    /// <summary>
    /// Testa se a pasta aceita escrita de verdade (arquivo de probe + apagar).
    /// </summary>
    private static bool CanWriteTo(string directory) {
      try {
        // The process id in the name keeps concurrent launchers from colliding on the same probe
        // file.
        string probe = Path.Combine(directory, ".zalderia-write-test-" + Environment.ProcessId);
        File.WriteAllText(probe, "ok");
        File.Delete(probe);
        return true;
      } catch {
        return false;
      }
    }

    internal static async Task<string> DownloadWithSha256Async(string url, string destination, Action<string, int> reportProgress, TimeSpan timeout) {
      // The old file is deleted first because FileMode.CreateNew throws if the file already
      // exists.
      TryDelete(destination);
      // The timeout covers the whole transfer, headers and body. A stalled download cancels
      // instead of producing a partial file that could be installed.
      using (var cts = new System.Threading.CancellationTokenSource(timeout))
      using (HttpResponseMessage response = await Core.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token)) {
        response.EnsureSuccessStatusCode();

        // A missing Content-Length gives -1, and no progress is reported. The download and hash
        // still proceed.
        long totalBytes = response.Content.Headers.ContentLength ?? -1;
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        using (Stream source = await response.Content.ReadAsStreamAsync(cts.Token))
        using (var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920)) {
          byte[] buffer = new byte[81920];
          long transferred = 0;
          int lastPercent = -1;
          int read;
          while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0) {
            await target.WriteAsync(buffer, 0, read, cts.Token);
            hash.AppendData(buffer, 0, read);
            transferred += read;

            if (totalBytes > 0) {
              // Example: 5,000,000 of 20,000,000 bytes gives 25. A callback fires only when the
              // integer percent changes.
              int percent = (int)((transferred * 100) / totalBytes);
              if (percent != lastPercent) {
                lastPercent = percent;
                reportProgress?.Invoke("Baixando atualização...", percent);
              }
            }
          }
          // Lowercase hex. The comparison with the manifest ignores case anyway.
          return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
      }
    }

    private static void ExtractLauncherExe(string zipPath, string destination, string exeName) {
      TryDelete(destination);
      using (ZipArchive archive = ZipFile.OpenRead(zipPath)) {
        // Prefere o exe com o mesmo nome do atual; senão, o primeiro ".exe" do zip.
        ZipArchiveEntry entry = null;
        foreach (ZipArchiveEntry candidate in archive.Entries) {
          // An exact name match wins even if it appears after another .exe. Otherwise the first
          // .exe seen is kept.
          if (string.Equals(candidate.Name, exeName, StringComparison.OrdinalIgnoreCase)) {
            entry = candidate;
            break;
          }
          if (entry == null && candidate.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
            entry = candidate;
          }
        }

        if (entry == null) {
          throw new Exception("O pacote de atualização não contém um executável.");
        }
        entry.ExtractToFile(destination, overwrite: true);
      }
    }

    /// <summary>Apaga o arquivo se existir, registrando falhas. Retorna true se não houve erro.</summary>
    internal static bool TryDelete(string path) {
      try {
        if (File.Exists(path)) {
          File.Delete(path);
        }
        return true;
      } catch (Exception e) {
        Log.Error($"Não consegui apagar: {path}", e);
        return false;
      }
    }

    /// <summary>Mostra uma caixa de aviso ao usuário.</summary>
    private static void ShowWarning(string message) {
      try {
        // The caption is fixed; the message varies per failure path.
        MessageBox.Show(message, "ZaldeRia Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
      } catch {
        // A atualização recusada não pode falhar por causa da caixa de aviso.
      }
    }
  }
}
