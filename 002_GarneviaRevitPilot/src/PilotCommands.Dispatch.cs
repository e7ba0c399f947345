/*
 * Routes a JSON request to a Revit operation chosen by its "action" string and returns a JSON
 * result. Document-management and diagnostic actions are handled inline or passed to helper
 * methods, and every action after the law-results branch first resolves a document through Active.
 * Write actions, single or "run_batch", go through RunWrite inside a TransactionGroup, default to
 * a rolled-back dry run, and on commit are passed to Record with their title, step count and ids.
 * The static fields _restartToken and _restartDocs link "prepare_restart" to a later
 * "close_for_restart", and ownsTransaction is set only while write steps run.
 */
using System;using System.Collections.Generic;using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Garnevia.Revit.Pilot;
internal static partial class PilotCommands
{
    public static JToken Execute(UIApplication app,JObject request)
    {
        // A missing "args" becomes an empty object, and a missing action becomes an empty string
        // that matches no branch and ends at the unsupported-action check.
        var a=request["args"] as JObject??new JObject();var action=(string)request["action"]??"";
        if(action=="test_warning_policy") return WarningPolicyFixture.Run(app);
        // "active" is null when Revit has no active UI document; linked documents are left out of
        // both lists.
        if(action=="status") return new JObject{["version"]=PilotApplication.Version,["revit_version"]=app.Application.VersionNumber,
            ["documents"]=new JArray(app.Application.Documents.Cast<Document>().Where(d=>!d.IsLinked).Select(Info)),
            ["active"]=app.ActiveUIDocument==null?null:Info(app.ActiveUIDocument.Document)};
        if(action=="open_document")
        {
            var p=FilePath(a);
            if(!System.IO.File.Exists(p)) throw new System.IO.FileNotFoundException("RVT not found",p);
            // When the requested path is already the active document (compared
            // case-insensitively), it is described as it is and not reopened.
            if(string.Equals(app.ActiveUIDocument?.Document.PathName,p,StringComparison.OrdinalIgnoreCase)) return Info(app.ActiveUIDocument.Document);
            return Info(app.OpenAndActivateDocument(p).Document);
        }
        if(action=="close_documents")
        {
            var open=app.Application.Documents.Cast<Document>().Where(d=>!d.IsLinked).ToList();
            // All validation up to the closing loop runs before any document is closed, so a bad
            // request leaves every document open.
            string keepId=(string)a["keep_doc_id"]??throw new ArgumentException("keep_doc_id required");
            var keep=open.SingleOrDefault(d=>Id(d)==keepId)??throw new ArgumentException("Keep document not found; refresh status");
            var closeIds=((a["doc_ids"] as JArray)??throw new ArgumentException("doc_ids required")).Select(x=>x.Value<string>()??"").ToList();
            // At most 100 ids, no duplicates, and the keeper excluded; for example ["A","A"] gives
            // a distinct count of 1 against 2 and is rejected.
            if(closeIds.Count>100||closeIds.Distinct().Count()!=closeIds.Count||closeIds.Contains(keepId)) throw new ArgumentException("Invalid close list; keep document must not be included");
            var targets=closeIds.Select(id=>open.SingleOrDefault(d=>Id(d)==id)??throw new ArgumentException("Close document not found; refresh status")).ToList();
            // IsModifiable is true while a transaction is open, so documents that are mid-edit are
            // refused along with unsaved ones.
            if(targets.Any(d=>d.IsModified||d.IsModifiable)) throw new InvalidOperationException("Close blocked: save modified documents first; no documents closed");
            // Activate the keeper so Revit owns the visible workspace instead of returning to a closed document.
            if(Id(app.ActiveUIDocument.Document)!=keepId)
            {
                // The keeper can only be reactivated by reopening its local file path, so cloud,
                // never-saved and family documents must be activated by hand.
                if(keep.IsModelInCloud||string.IsNullOrEmpty(keep.PathName)||keep.IsFamilyDocument) throw new InvalidOperationException("Activate the keep document first");
                app.OpenAndActivateDocument(keep.PathName);
            }
            var closed=new JArray();var errors=new JArray();
            foreach(var d in targets)
            {
                // The state is checked again per document just before closing; Close(false)
                // discards nothing because modified documents were refused, and a false return is
                // treated as a cancel.
                var before=Info(d);try{if(d.IsModified||d.IsModifiable) throw new InvalidOperationException("Document changed during close; save it first");if(!d.Close(false))throw new InvalidOperationException("Revit cancelled close");closed.Add(before);}
                catch(Exception e){errors.Add(new JObject{["document"]=before,["error"]=e.Message});break;}
            }
            // The reply describes the state after closing, so the caller can refresh ids without a
            // separate status call.
            return new JObject{["closed"]=closed,["errors"]=errors,["active"]=Info(app.ActiveUIDocument.Document),["documents"]=new JArray(app.Application.Documents.Cast<Document>().Where(d=>!d.IsLinked).Select(Info))};
        }
        if(action=="create_document")
        {
            var path=FilePath(a);
            if(System.IO.File.Exists(path)) throw new System.IO.IOException("New document path already exists");
            // The template is resolved to a full path and must be an existing file ending in .rte,
            // compared case-insensitively.
            string? template=(string?)a["template"];if(template!=null){template=System.IO.Path.GetFullPath(template);if(!template.EndsWith(".rte",StringComparison.OrdinalIgnoreCase)||!System.IO.File.Exists(template))throw new ArgumentException("template must be an existing .rte file");}
            // Without a template the project is created with imperial units; the using declaration
            // disposes the in-memory document at the end of the branch.
            using var created=template==null?app.Application.NewProjectDocument(UnitSystem.Imperial):app.Application.NewProjectDocument(template);
            created.SaveAs(path,new SaveAsOptions{OverwriteExistingFile=false});
            // The unsaved in-memory copy is closed and the saved file reopened, so the active UI
            // document is the one on disk.
            created.Close(false);return Info(app.OpenAndActivateDocument(path).Document);
        }
        if(action=="prepare_restart")
        {
            var docs=app.Application.Documents.Cast<Document>().Where(d=>!d.IsLinked).ToList();
            // Every document is checked before any is saved, so a cloud, unsaved, family or
            // modified read-only document blocks the restart with nothing saved.
            foreach(var d in docs) if(d.IsModelInCloud||string.IsNullOrEmpty(d.PathName)||d.IsFamilyDocument||(d.IsReadOnly&&d.IsModified)) throw new InvalidOperationException("Restart blocked: save a local RVT first: "+d.Title);
            foreach(var d in docs) if(d.IsModified) d.Save();
            // Re-checked after saving in case a save left changes behind.
            if(docs.Any(d=>d.IsModified)) throw new InvalidOperationException("Restart blocked: unsaved changes remain");
            // The token is a new GUID in "N" format (32 hex digits, no dashes), and the document
            // ids are stored sorted so the later comparison ignores order.
            _restartToken=Guid.NewGuid().ToString("N");_restartDocs=docs.Select(Id).OrderBy(s=>s).ToArray();
            return new JObject{["token"]=_restartToken,["paths"]=new JArray(docs.Select(d=>d.PathName)),["active_path"]=app.ActiveUIDocument?.Document.PathName};
        }
        if(action=="close_for_restart")
        {
            var docs=app.Application.Documents.Cast<Document>().Where(d=>!d.IsLinked).ToList();
            // The close proceeds only if the token matches, nothing is modified, and the same set
            // of documents is open; any difference requires a new prepare.
            if(_restartToken==null||(string)a["token"]!=_restartToken||docs.Any(d=>d.IsModified)||!_restartDocs.SequenceEqual(docs.Select(Id).OrderBy(s=>s))) throw new InvalidOperationException("Restart state changed; prepare again");
            // PostMessage queues message 16 to the main window and returns without waiting, so
            // this reply can be sent before Revit acts on it.
            if(app.MainWindowHandle==IntPtr.Zero||!PostMessage(app.MainWindowHandle,16,IntPtr.Zero,IntPtr.Zero)) throw new InvalidOperationException("Normal window close could not be requested");
            // Clearing the token makes it single-use.
            _restartToken=null;return new JObject{["exit_requested"]=true};
        }
        if(action=="law_health"||action=="show_law_results")
        {
            // Only assemblies already loaded are searched; nothing is loaded here.
            var law=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x=>x.GetName().Name=="Garnevia_BIMChecker");
            bool shown=false;var paneId=new DockablePaneId(new Guid("2f6c8a1d-4b7e-4c3a-9d5f-8e1b0c2a7d64"));
            bool registered=DockablePane.PaneIsRegistered(paneId),exists=DockablePane.PaneExists(paneId);string? paneError=null;
            // Pane errors are reported in "panel_error" instead of failing the call; visibility is
            // read only when the pane exists, and "show_law_results" shows it first.
            try{if(exists){var pane=app.GetDockablePane(paneId);if(action=="show_law_results")pane.Show();shown=pane.IsShown();}}catch(Exception ex){paneError=ex.Message;}
            return new JObject{["loaded"]=law!=null,["version"]=law?.GetName().Version?.ToString(),["assembly"]=law?.Location,
                ["panel_registered"]=registered,["panel_exists"]=exists,["panel_visible"]=shown,["panel_error"]=paneError,
                ["assessment"]="Runtime health only; a registered panel may not exist until a document is open."};
        }
        if(action=="law_results") return LawResults(app,a);
        // Every action below this point works on the document returned by Active for these args.
        var doc=Active(app,a);
        if(action=="law_run_reviewed")
        {
            string op=(string?)a["operation"]??"run";
            if(op=="context"||op=="snapshot")
            {
                var law=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x=>x.GetName().Name=="Garnevia_BIMChecker")??
                    throw new InvalidOperationException("Law add-in is not loaded");
                var wf=law.GetType("BIMChecker.Revit.Commands.LawWorkflow")?.GetMethod(op=="context"?"ContextFromPilot":"SnapshotFromPilot")??
                    throw new InvalidOperationException("Update law add-in for explicit context/snapshot workflow");
                // The law add-in's static method receives the full args as compact JSON and
                // returns a JSON string, which is parsed back into a token.
                return JToken.Parse((string)wf.Invoke(null,new object[]{app,a.ToString(Formatting.None)})!);
            }
            if(op!="run") throw new ArgumentException("Unknown law operation");
            var lawAssembly=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x=>x.GetName().Name=="Garnevia_BIMChecker")??
                throw new InvalidOperationException("Law add-in is not loaded");
            var m=lawAssembly.GetType("BIMChecker.Revit.Commands.ReviewedLawCheck")?.GetMethod("RunFromPilot")??
                throw new InvalidOperationException("Update law add-in to enable reviewed package checks");
            string? packagePath=(string?)a["package_path"];
            // A null path is passed on unchanged; otherwise it must be fully qualified, have a
            // file name starting with rules_package_, and end in .db or .json. For example
            // C:\p\rules_package_a.db passes and C:\p\rules_a.db fails the prefix test.
            if(packagePath!=null && (!System.IO.Path.IsPathFullyQualified(packagePath) ||
                    !System.IO.Path.GetFileName(packagePath).StartsWith("rules_package_",StringComparison.OrdinalIgnoreCase) ||
                    (!packagePath.EndsWith(".db",StringComparison.OrdinalIgnoreCase) && !packagePath.EndsWith(".json",StringComparison.OrdinalIgnoreCase))))
                throw new ArgumentException("package_path must be an absolute rules_package_*.db or legacy *.json path");
            // dry_run defaults to true when absent.
            return JToken.Parse((string)m.Invoke(null,new object?[]{app,packagePath,a["dry_run"]?.Value<bool>()??true})!);
        }
        if(action=="law_run_fixture")
        {
            // With dry_run absent or true, only a description of the fixture is returned and the
            // add-in is not called.
            if(a["dry_run"]?.Value<bool>()??true) return new JObject{["dry_run"]=true,["scope"]="Creates an isolated copy of saved basic_sample2, saves test settings and three door width types; source unchanged"};
            var law=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x=>x.GetName().Name=="Garnevia_BIMChecker")??
                throw new InvalidOperationException("Law add-in is not loaded");
            var method=law.GetType("BIMChecker.Revit.Mapping.PilotFixture")?.GetMethod("Run")??
                throw new InvalidOperationException("Update law add-in for fixture test");
            // A missing phase throws before the add-in method is invoked.
            return JToken.Parse((string)method.Invoke(null,new object[]{app,(string?)a["phase"]??throw new ArgumentException("phase required")})!);
        }
        if(action=="law_run_smoke")
        {
            var law=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x=>x.GetName().Name=="Garnevia_BIMChecker")??
                throw new InvalidOperationException("Law add-in is not loaded");
            var method=law.GetType("BIMChecker.Revit.Mapping.PilotDiagnostics")?.GetMethod("RunSmoke")??
                throw new InvalidOperationException("Update law add-in for smoke test");
            return JToken.Parse((string)method.Invoke(null,new object[]{app,(string)a["phase"]??throw new ArgumentException("phase required")})!);
        }
        if(action=="law_scan_candidates")
        {
            var law=AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x=>x.GetName().Name=="Garnevia_BIMChecker")??
                throw new InvalidOperationException("Law add-in is not loaded");
            var m=law.GetType("BIMChecker.Revit.Mapping.PilotDiagnostics")?.GetMethod("ScanCandidates")??
                throw new InvalidOperationException("Update the law add-in to enable candidate diagnostics");
            string cat=(string?)a["category"]??throw new ArgumentException("category required");
            // This call gets the resolved document rather than the application, and phase may be
            // null.
            return JToken.Parse((string)m.Invoke(null,new object?[]{doc,cat,(string?)a["phase"]})!);
        }
        if(action=="save_document")
        {
            if(doc.IsReadOnly||doc.IsModelInCloud) throw new InvalidOperationException("Read-only/cloud save is not supported");
            // With a "path", Save As writes a new file and refuses an existing one; without it, a
            // plain Save needs the document to already have a file path.
            if(a["path"]!=null)
            {
                string path=FilePath(a);
                if(System.IO.File.Exists(path)) throw new System.IO.IOException("Save As will not overwrite an existing file");
                doc.SaveAs(path,new SaveAsOptions{OverwriteExistingFile=false});
            }
            else{if(string.IsNullOrEmpty(doc.PathName)) throw new InvalidOperationException("Unsaved document needs a Save As path");doc.Save();}
            return Info(doc);
        }
        if(action=="list_elements")
        {
            // The category is parsed by BuiltInCategory name, defaulting to OST_Walls.
            if(!Enum.TryParse((string?)a["category"]??"OST_Walls",out BuiltInCategory category)) throw new ArgumentException("Use a BuiltInCategory such as OST_Walls");
            // limit is clamped to 1..500 with a default of 100, and offset is floored at 0; for
            // example limit 1000 and offset -5 become 500 and 0.
            int limit=Math.Clamp((int?)a["limit"]??100,1,500),offset=Math.Max(0,(int?)a["offset"]??0);
            var collector=new FilteredElementCollector(doc).OfCategory(category);
            // include_types set to true lists element types; otherwise only instances are listed.
            var all=((bool?)a["include_types"]==true?collector.WhereElementIsElementType():collector.WhereElementIsNotElementType()).ToList();
            // "total" counts every match before paging, so callers can page with offset until it
            // is passed.
            return new JObject{["total"]=all.Count,["elements"]=new JArray(all.Skip(offset).Take(limit).Select(e=>new JObject{["unique_id"]=e.UniqueId,["name"]=e.Name,["level"]=e.LevelId?.Value}))};
        }
        if(action=="summarize_model") return SummarizeModel(doc,a);
        if(action=="list_rooms") return ListRooms(doc,a);
        if(action=="get_room") return GetRoom(doc,a);
        if(action=="read_dwg") return ReadDwg(doc,a);
        if(action=="list_views") return ListViews(app,doc,a);
        if(action=="capture_view") return CaptureView(app,doc,a);
        if(action=="export_dwg") return ExportDwg(doc,a);
        if(action=="get_element")
        {
            // A missing unique_id is looked up as an empty string and reported as not found.
            var e=doc.GetElement((string)a["unique_id"]??"")??throw new ArgumentException("Element not found");
            return new JObject{["id"]=e.Id.Value,["unique_id"]=e.UniqueId,["name"]=e.Name,["category"]=e.Category?.Name,["level_id"]=e.LevelId?.Value,["location"]=Location(doc,e),["summary"]=Summary(doc,e),
                ["parameters"]=new JArray(e.Parameters.Cast<Parameter>().Select(p=>new JObject{["name"]=p.Definition.Name,["guid"]=p.IsShared?p.GUID.ToString():null,["read_only"]=p.IsReadOnly,
                    ["storage"]=p.StorageType.ToString(),["value"]=p.StorageType==StorageType.String?p.AsString():p.AsValueString()}))};
        }
        if(action=="select_elements")
        {
            var uniqueIds=a["unique_ids"] as JArray??throw new ArgumentException("unique_ids required");if(uniqueIds.Count>500) throw new ArgumentException("Selection limit 500");
            // An unknown id throws before the selection is touched, so the selection is never left
            // half-changed.
            var elementIds=uniqueIds.Select(x=>doc.GetElement(x.Value<string>())?.Id??throw new ArgumentException("Element not found: "+x)).ToList();
            // An empty list clears the selection; zooming happens only when ids exist and zoom is
            // true.
            app.ActiveUIDocument.Selection.SetElementIds(elementIds);if(elementIds.Count>0)if((bool?)a["zoom"]==true)app.ActiveUIDocument.ShowElements(elementIds);return new JObject{["selected"]=elementIds.Count};
        }
        if(action=="diagnose_model")
        {
            var rooms=new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().Cast<Room>().ToList();
            return new JObject{
                ["warnings"]=new JArray(doc.GetWarnings().Take(200).Select(w=>new JObject{["description"]=w.GetDescriptionText(),
                    ["element_ids"]=new JArray(w.GetFailingElements().Select(x=>x.Value))})),
                ["room_count"]=rooms.Count,
                ["unplaced_or_unenclosed_rooms"]=new JArray(rooms.Where(r=>r.Area<=0).Select(r=>r.UniqueId)),
                ["unloaded_links"]=new JArray(new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Where(l=>l.GetLinkDocument()==null).Select(l=>l.Name))};
        }
        if(action=="change_history") return ChangeHistory(doc);
        if(action=="undo_last_change") return UndoLastChange(app,doc,a);
        bool batch=action=="run_batch";if(!batch && !WriteActions.Contains(action)) throw new ArgumentException("Unsupported action: "+action);
        // A read-only document, or one with a transaction already open, cannot start a new write.
        if(doc.IsReadOnly||doc.IsModifiable) throw new InvalidOperationException("Document is not available for a new transaction");
        bool dryRun=(bool?)a["dry_run"]??true;
        // A single action runs as one step with id "s1", so single and batch writes share the loop
        // below.
        var steps=batch?BatchSteps(a):new List<(string id,string act,JObject args)>{("s1",action,a)};
        string title=batch?"Garnevia Pilot batch: "+BatchTitle(a):"Garnevia Pilot: "+action;
        using var group=new TransactionGroup(doc,dryRun?"Garnevia Pilot preview: "+action:title);
        // A single committed write starts no group, so its changes stand as RunWrite leaves them;
        // dry runs and batches are wrapped so they can be rolled back or merged.
        if(dryRun||batch)group.Start();
        var results=new Dictionary<string,JObject>();var done=new JArray();var ids=new JArray();var warnings=new JArray();int completed=0;
        // In a batch, each step's args go through Resolve together with the results of earlier
        // steps, keyed by step id.
        ownsTransaction=true;try{foreach(var step in steps){completed++;try{var args=batch?(JObject)Resolve(step.args,results):step.args;
            // place_openings reports under "placements"; every other action reports under
            // "changes".
            var(uids,changes,stepWarnings)=RunWrite(doc,step.act,args,dryRun);var changeKey=step.act=="place_openings"?"placements":"changes";results[step.id]=new JObject{["unique_ids"]=uids,[changeKey]=changes};
            done.Add(new JObject{["id"]=step.id,["action"]=step.act,["unique_ids"]=uids,[changeKey]=changes,["warnings"]=new JArray(stepWarnings)});
            foreach(var x in uids)ids.Add(x);foreach(var w in stepWarnings)warnings.Add(w);}
            catch(Exception ex) when(batch){throw new InvalidOperationException($"Step {completed} of {steps.Count} ({step.id}: {step.act}) failed: {ex.Message} Nothing was changed; fix the step and send the whole batch again.");}}
            var result=new JObject{["dry_run"]=dryRun,["changes_committed"]=!dryRun,["warnings"]=warnings};
            if(batch){result["steps"]=done;result["step_count"]=steps.Count;}else{string changeKey=action=="place_openings"?"placements":"changes";result[changeKey]=done[0][changeKey];}
            // A dry run commits inside the group and then rolls it back, so Revit validates the
            // change without keeping it.
            if(dryRun){group.RollBack();result["validated_count"]=ids.Count;result["validation"]="Committed inside a transaction group and rolled back; Revit accepted the change";return result;}
            // Assimilate merges a batch's transactions into one undo entry named by the title.
            if(batch)group.Assimilate();result["unique_ids"]=ids;result["undo_label"]=title;Record(doc,title,steps.Count,ids);return result;
        }catch{if(group.GetStatus()==TransactionStatus.Started)group.RollBack();throw;}finally{ownsTransaction=false;}
    }
}
