/*
 * Checks the installed client files against the published manifest and, depending on the entry
 * point, only reports pending work, applies downloads inside a transaction, or requires a full CRC
 * pass before launch. Every entry point goes through CheckFilesInternal. It validates the
 * manifest, asks Planejar whether to block a downgrade or ask for a full package, and then scans
 * with ScanAsync. ScanAsync clears and rebuilds the shared CoreGlobals.OldFiles and size counters,
 * so it must run before ReportPendingWork, ValidateCrcResult or ReportUpToDate read them. All UI
 * state changes go out through core.Raise* calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OmegaLauncher.Core
{ public static class FileChecker
 { public static async Task CheckFiles(LauncherCore core){await CheckFilesInternal(core,false,false).ConfigureAwait(false);}
 /// <summary>
 /// Scans non-strictly, then downloads and applies whatever is pending; it returns true only when
 /// the installation ends up matching the manifest.
 /// </summary>
 internal static Task<bool> ApplyPendingAsync(LauncherCore core){return CheckFilesInternal(core,false,true);}
 /// <summary>
 /// Same flow as ApplyPendingAsync, but every scan recomputes CRCs instead of accepting the
 /// up-to-date stamp or the hash cache.
 /// </summary>
 internal static Task<bool> EnsureFilesStrictAsync(LauncherCore core){return CheckFilesInternal(core,true,true);}

 private static async Task<bool> CheckFilesInternal(LauncherCore core, bool strict, bool apply)
 { if(core==null) throw new ArgumentNullException("core");
   core.RaiseStatusChanged("CHECKFILE",strict?"Validando CRC antes de iniciar...":"Iniciando verificacao...");
   // An invalid or empty manifest stops here, before the client folder is touched, with the
   // pending summary cleared and the Play button hidden.
   if(!CoreGlobals.ManifestValid||CoreGlobals.Files==null||CoreGlobals.Files.Count==0)
   { string e=string.IsNullOrWhiteSpace(CoreGlobals.ManifestError)?"A ListaPatch esta vazia ou nao foi validada.":CoreGlobals.ManifestError;
     CoreGlobals.ClearPendingSummary();core.RaiseShowStatus(false);core.RaiseShowPlay(false);core.RaiseErrorOccurred(e,"Erro de Atualizacao");return false;}

   UpdateAction plan=Planejar(core);
   if(plan==UpdateAction.Blocked)
   { string m="Downgrade recusado: a versao publicada "+core.DetectedClientVersion+" e inferior a instalada "+core.LocalClientVersion+".";
     CoreGlobals.ManifestError=m;core.RaiseShowPlay(false);core.RaiseShowDownload(false);core.RaiseShowUpdate(false);
     core.RaiseErrorOccurred(m,"Atualizacao Bloqueada");return false;}
   // Both full-package plans only switch the UI to the download button and return false without
   // scanning.
   if(plan==UpdateAction.ReinstallClient || plan==UpdateAction.FullPackage)
   { PedirPacoteCompleto(core,plan);return false;}

   string clientFolder=CoreGlobals.GetClientFolder(); FileDownloader.AppliedFileTransaction transaction=null;
   if(string.IsNullOrWhiteSpace(clientFolder))
   { core.RaiseShowPlay(false);core.RaiseErrorOccurred("A pasta do cliente nao foi configurada.","Erro");return false;}
   try
   { ManifestPath.EnsureNoReparsePoints(clientFolder);Directory.CreateDirectory(clientFolder);ManifestPath.EnsureNoReparsePoints(clientFolder);
     // Interrupted transactions are recovered before scanning, so the scan sees the restored files
     // rather than a half-applied state.
     FileDownloader.RecoverInterruptedTransactions(clientFolder);await ScanAsync(core,strict).ConfigureAwait(false);
     if(!apply) return ReportPendingWork(core,clientFolder);
     transaction=await FileDownloader.BeginDownloadTransactionAsync(core).ConfigureAwait(false);if(transaction==null) return false;
     // After applying, a strict rescan refreshes OldFiles whenever anything may have changed. A
     // non-strict apply with no changes and nothing outdated keeps the first scan's result.
     if(strict||transaction.HasChanges||CoreGlobals.OldFiles.Count>0) await ScanAsync(core,true).ConfigureAwait(false);
     // A failed validation rolls back the applied files, so a rejected installation is not left
     // half-updated.
     if(!ValidateNoUnexpectedFiles(core)||!ValidateCrcResult(core)) { transaction.RollbackOrThrow();return false;}
     // The stamp is saved only after Complete, so a Complete that throws and rolls back leaves no stamp.
     transaction.Complete();UpdateState.Save(clientFolder,CoreGlobals.PatchUpdateVersion,core.DetectedClientVersion,CoreGlobals.PatchListHash);
     ReportUpToDate(core);return true;}
   catch(Exception e)
   { if(transaction!=null){try{transaction.RollbackOrThrow();}catch(Exception rollback){CoreDiagnostics.Log("Integrity","rollback final falhou: "+rollback.Message);e=new AggregateException(e,rollback);}}
     CoreDiagnostics.Log("Integrity","verificacao falhou: "+e.Message);core.RaiseShowPlay(false);core.RaiseErrorOccurred("Erro ao verificar arquivos: "+e.Message,"Erro");return false;}
   finally{if(transaction!=null)transaction.Dispose();}
 }
  /// <summary>
  /// Reads the results of the first scan. For example, 3 outdated files of 10, 20 and 30 bytes give
  /// count 3 and bytes 60, show the Update button and return false. With nothing to download or
  /// remove, it still checks for unexpected files before saving the stamp.
  /// </summary>
  static bool ReportPendingWork(LauncherCore core,string clientFolder)
  { var removals=FileDownloader.GetPendingRemovals(clientFolder); int count=CoreGlobals.OldFiles.Count; long bytes=PendingBytes();
    CoreGlobals.PendingFileCount=count;CoreGlobals.PendingBytes=bytes;CoreGlobals.PendingRemovalCount=removals.Count;
    if(count==0 && removals.Count==0)
    { if(!ValidateNoUnexpectedFiles(core)) { core.RaiseShowStatus(false);return false;}
      UpdateState.Save(clientFolder,CoreGlobals.PatchUpdateVersion,core.DetectedClientVersion,CoreGlobals.PatchListHash);ReportUpToDate(core);return true;}
    string action=ProgressText.Pending(count,bytes);CoreDiagnostics.Log("Integrity","pendente para o botao: "+count+" arquivo(s), "+bytes+" byte(s), "+removals.Count+" remocao(oes)");
    core.RaiseShowStatus(false);core.RaiseStatusChanged("UPDATEPENDING",action);core.RaiseDownloadInfoChanged(action);core.RaiseShowPlay(false);core.RaiseShowDownload(false);core.RaiseShowUpdate(true);return false;
  }

  static long PendingBytes()
  { if(CoreGlobals.OldFiles.Count==0) return 0; var names=new System.Collections.Generic.HashSet<string>(CoreGlobals.OldFiles,StringComparer.OrdinalIgnoreCase); long total=0; foreach(var file in CoreGlobals.Files) if(names.Contains(file.Name)) total+=file.Size; return total;
  }

  internal static ManifestIntegrityLease AcquireStartLease()
  { if(!CoreGlobals.ManifestValid||CoreGlobals.Files==null||CoreGlobals.Files.Count==0) throw new InvalidDataException("O manifesto nao esta valido para o Start.");
    return ManifestIntegrityLease.Acquire(CoreGlobals.GetClientFolder(),CoreGlobals.Files,!CoreGlobals.ManifestIsDelta);
  }

  static bool ValidateCrcResult(LauncherCore core)
  { if(CoreGlobals.OldFiles.Count==0) return true;
    CoreDiagnostics.Log("Integrity",CoreGlobals.OldFiles.Count+" arquivo(s) ainda divergente(s)");
    core.RaiseShowPlay(false);
    core.RaiseErrorOccurred("A instalacao ainda possui arquivos com CRC divergente. O cliente nao sera iniciado.","Integridade do Cliente");
    return false;
  }

  static bool ValidateNoUnexpectedFiles(LauncherCore core)
  {
   // Manifesto delta nao e autoritativo para arquivos fora dele.
   if(CoreGlobals.ManifestIsDelta)return true;
   var unexpected=ManifestIntegrityLease.FindUnexpectedFiles(CoreGlobals.GetClientFolder(),CoreGlobals.Files);
   if(unexpected.Count==0)return true;
   string list=string.Join(", ",unexpected);
   CoreDiagnostics.Log("Integrity","arquivos nao publicados: "+list);
   core.RaiseShowPlay(false);
   // Unexpected files are only reported. The installation stays blocked until they are removed
   // outside this code.
   core.RaiseErrorOccurred("A instalacao contem arquivos nao publicados e foi bloqueada: "+list+". Eles nao foram apagados automaticamente.","Integridade do Cliente");
   return false;
  }

   /// <summary>
   /// Re-examines the disk through AreFilesOutdated. An invalid manifest yields Incremental rather
   /// than Normal.
   /// </summary>
   public static UpdateAction DecideAction(LauncherCore core)
   { if(!ClientInstalled())return UpdateAction.ReinstallClient;
     if(!CoreGlobals.ManifestValid)return UpdateAction.Incremental;
     UpdateAction p=Planejar(core);if(p!=UpdateAction.Normal)return p;
     return AreFilesOutdated()?UpdateAction.Incremental:UpdateAction.Normal;
   }

   /// <summary>
   /// Same decision as DecideAction, but it uses the pending counts stored by the last
   /// ReportPendingWork instead of touching the disk.
   /// </summary>
   public static UpdateAction DecideActionFromLastCheck(LauncherCore core)
   { if(!ClientInstalled())return UpdateAction.ReinstallClient;
     if(!CoreGlobals.ManifestValid)return UpdateAction.Incremental;
     UpdateAction p=Planejar(core);if(p!=UpdateAction.Normal)return p;
     return CoreGlobals.PendingFileCount>0 || CoreGlobals.PendingRemovalCount>0 ? UpdateAction.Incremental : UpdateAction.Normal;
   }

    internal static UpdateAction Planejar(LauncherCore core)
    { string exe=CoreGlobals.GetClientExecutable();bool instalado=!string.IsNullOrEmpty(exe)&&File.Exists(exe);
     bool empacotado=!string.IsNullOrWhiteSpace(CoreGlobals.ClientDownloadUrl);
     UpdateAction plano=UpdatePlanner.Decide(core.LocalClientVersion,core.DetectedClientVersion,instalado,empacotado);
     CoreDiagnostics.Log("Planner","local="+(string.IsNullOrWhiteSpace(core.LocalClientVersion)?"(none)":core.LocalClientVersion)+" remote="+core.DetectedClientVersion+" installed="+instalado+" package="+empacotado+" action="+plano);
     return plano;
    }

   static void PedirPacoteCompleto(LauncherCore core,UpdateAction plan)
   { CoreGlobals.PendingCleanInstall=plan==UpdateAction.ReinstallClient;
     core.RaiseShowStatus(false);core.RaiseStatusChanged("NEEDFULLCLIENT",UpdatePlanner.Describe(plan));core.RaiseShowUpdate(false);
     core.RaiseShowPlay(false);core.RaiseShowDownload(true);
   }

 static async Task ScanAsync(LauncherCore core,bool strict)
 { CoreGlobals.OldFiles.Clear();CoreGlobals.CompleteSize=0;
   var files=CoreGlobals.Files.ToArray();CoreGlobals.FullSize=files.Sum(file=>file.Size);
   string clientFolder=CoreGlobals.GetClientFolder();
   // F5 tambem usa este caminho: confia apenas no stamp quando a lista nao mudou.
   if(!strict&&UpdateState.UpToDate(clientFolder,CoreGlobals.PatchUpdateVersion,CoreGlobals.PatchListHash)&&!AnyFileMissing()){CoreGlobals.CompleteSize=CoreGlobals.FullSize;core.RaiseCompleteProgressChanged(100);CoreDiagnostics.Log("Integrity","scan rapido aceito para UI; Play ainda exige CRC estrito");return;}
   HashCache.EnsureLoaded(clientFolder);var outdated=new System.Collections.Generic.List<string>();long completed=0;int ultimaPorcentagem=-1;object gate=new object();
   await Task.Run(()=>
   { var options=new ParallelOptions{MaxDegreeOfParallelism=Math.Max(1,Math.Min(Environment.ProcessorCount,4))};
     Parallel.ForEach(files,options,file=>
     { bool ok=false;
       // Any exception while resolving or hashing a file counts that file as outdated instead of
       // aborting the scan.
       try{var info=new FileInfo(ManifestPath.ResolveInside(clientFolder,file.Name));ok=info.Exists&&Matches(info,file,strict);}
       catch(Exception e){CoreDiagnostics.Log("Integrity",file.Name+" falhou: "+e.Message);}
       int percent=-1;
       // Only matching files add to completed, so progress can finish below 100 when some files
       // are outdated.
       lock(gate){if(ok)completed+=file.Size;else outdated.Add(file.Name);CoreGlobals.CompleteSize=completed;
         // With FullSize 200 and completed 50, current is 25. The percentage is raised only when
         // it changes, and outside the lock.
         if(CoreGlobals.FullSize>0){int current=(int)(completed*100/CoreGlobals.FullSize);if(current!=ultimaPorcentagem){ultimaPorcentagem=current;percent=current;}}}
       if(percent>=0)core.RaiseCompleteProgressChanged(percent);});}).ConfigureAwait(false);
   // Parallel adds arrive in any order, so names are sorted case-insensitively to give OldFiles a
   // stable order.
   CoreGlobals.OldFiles.Clear();CoreGlobals.OldFiles.AddRange(outdated.OrderBy(name=>name,StringComparer.OrdinalIgnoreCase));HashCache.SaveIfDirty();
   CoreDiagnostics.Log("Integrity","scan strict="+strict+" files="+files.Length+" divergent="+outdated.Count);
   if(outdated.Count>0) { core.RaiseStatusChanged("CHECKCOMPLETE");core.RaiseUpdateBufferingRequired(); }
 }

  static bool Matches(FileInfo info,CoreGlobals.FileEntry expected,bool strict)
  { info.Refresh();if(!info.Exists||info.Length!=expected.Size)return false;
   long length=info.Length;long stamp=info.LastWriteTimeUtc.Ticks;
   // F5 apenas aceita metadata existente. O botao busca cache ou recalcula; o play sempre recalcula.
   string actual=strict?CRCProcessor.ComputeFileHex(info.FullName):HashCache.GetHashWithCache(info);
   // Length and write time are read again after hashing. If the file changed meanwhile, the hash
   // is discarded and the file counts as outdated.
   info.Refresh();if(!info.Exists||info.Length!=length||info.LastWriteTimeUtc.Ticks!=stamp)return false;
   // Only a hash that was freshly computed and matched in strict mode is written back to the
   // cache.
   bool ok=string.Equals(actual,expected.Hash,StringComparison.OrdinalIgnoreCase);if(ok&&strict)HashCache.Set(info.FullName,actual);return ok;
  }

  internal static bool VerifyEntryStrictForTesting(string clientFolder,CoreGlobals.FileEntry entry) { var info=new FileInfo(ManifestPath.ResolveInside(clientFolder,entry.Name));return info.Exists&&Matches(info,entry,true); }

  internal static void ReportUpToDate(LauncherCore core)
  { if(!CoreGlobals.ManifestValid||CoreGlobals.OldFiles.Count!=0)return;
   CoreGlobals.ClearPendingSummary();
   core.RaiseStatusChanged("CHECKCOMPLETE");
   core.RaiseShowDownload(false);core.RaiseShowUpdate(false);core.RaiseShowPlay(true);core.RaiseShowStatus(false);core.RaiseFilesReady();
   // The detected client and update versions are recorded as applied and saved only after the UI
   // has been switched to Play.
   core.MarkClientVersionApplied(core.DetectedClientVersion,core.DetectedUpdateVersion);core.RaiseSaveClientVersion(core.DetectedClientVersion);core.RaiseSaveUpdateVersion(core.DetectedUpdateVersion);
  }

 static bool ClientInstalled(){string exe=CoreGlobals.GetClientExecutable();return !string.IsNullOrEmpty(exe)&&File.Exists(exe);}

 public static bool AnyFileMissing()
 { if(!CoreGlobals.ManifestValid||!ClientInstalled())return true;
   string clientFolder=CoreGlobals.GetClientFolder();
   foreach(var file in CoreGlobals.Files)
   { try{if(!File.Exists(ManifestPath.ResolveInside(clientFolder,file.Name)))return true;}
     catch{return true;}}
   return false;
 }

 public static bool AreFilesOutdated()
 { if(!CoreGlobals.ManifestValid||!ClientInstalled())return true;
   if(CoreGlobals.Files==null||CoreGlobals.Files.Count==0)return true;
   string clientFolder=CoreGlobals.GetClientFolder();
   try
   {
     // Files outside a full manifest mark the installation as outdated. A delta manifest skips
     // this check.
     if(!CoreGlobals.ManifestIsDelta && ManifestIntegrityLease.FindUnexpectedFiles(clientFolder,CoreGlobals.Files).Count!=0)return true;
   }
   catch{return true;}
   // After this fast path, each file is checked with cached hashes and the method stops at the
   // first mismatch. Any exception returns true, and the cache is saved in finally even on an
   // early return.
   if(UpdateState.UpToDate(clientFolder,CoreGlobals.PatchUpdateVersion,CoreGlobals.PatchListHash)&&!AnyFileMissing())return false;
   HashCache.EnsureLoaded(clientFolder);
   try
   { foreach(var file in CoreGlobals.Files)
     { var info=new FileInfo(ManifestPath.ResolveInside(clientFolder,file.Name));if(!info.Exists||!Matches(info,file,false))return true;}
     return false;
   }
   catch{return true;}
   finally{HashCache.SaveIfDirty();}
  }
 }
}
