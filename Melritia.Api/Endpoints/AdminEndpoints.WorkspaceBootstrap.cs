/*
 * Registers one GET endpoint that builds the whole admin workspace payload in a single response.
 * It picks an active meeting, loads that meeting's candidates, materials, note and read counts,
 * appointment documents and topic cadres, and narrows the candidate data to the caller's
 * departments when ScopeGuard reports a limited scope. Packages, iPad devices, roles, per-meeting
 * counts and duplicate-name groups are built across meetings. Users and audit logs are loaded only
 * for the two admin roles. When no non-deleted meeting exists, it returns a short payload with
 * only departments, meeting types and role names.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Melritia.Api.Auth;
using Melritia.Application.Serialization;
using Melritia.Domain;
using Melritia.Domain.Entities;
using Melritia.Infrastructure;

namespace Melritia.Api.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// Adds the route to the app. The chained RequireRoles call limits it to six roles. meetingId
    /// comes from the query string and is optional, while the database context, caller principal
    /// and host environment are supplied by minimal API binding.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // =================== workspace 后台初始数据 ===================
        app.MapGet("/api/admin/workspace/bootstrap", async (int? meetingId, MelritiaDbContext db, ClaimsPrincipal p, IWebHostEnvironment env) =>
        {
            // Departments are loaded in Sort order for every caller. Besides being returned, they
            // feed the id-to-code and id-to-name lookups below.
            var depts = await db.Depts.OrderBy(x => x.Sort).ToListAsync();
            // Only non-deleted meetings are loaded, ordered by Id, so every "first" fallback below
            // means the lowest remaining Id.
            var meetings = await db.Meetings.Where(x => x.IsDeleted == 0).OrderBy(x => x.Id).ToListAsync();
            // With meetingId, only an exact Id match counts. Without it, the first meeting whose
            // status is exactly "ongoing" or "upcoming" is taken. If neither finds one, the
            // lowest-Id meeting is used. Example: for meetings 3 (closed), 5 (upcoming) and 7
            // (ongoing), no meetingId selects 5, and meetingId=9 falls back to 3 rather than
            // failing.
            var cur = meetings.FirstOrDefault(m => meetingId.HasValue
                          ? m.Id == meetingId.Value
                          : string.Equals(m.Status, "ongoing", StringComparison.Ordinal) ||
                            string.Equals(m.Status, "upcoming", StringComparison.Ordinal))
                   ?? meetings.FirstOrDefault();
            // cur can be null only when there are no non-deleted meetings at all.
            if (cur == null)
            {
                var roleNames = await db.SysRoles.OrderBy(r => r.Id).Select(r => r.Name).ToListAsync();
                // This early response has no meetings, candidates or other sections, so the client
                // has to cope with those keys being absent. The meeting-type list matches the one
                // in the full response.
                return Results.Ok(new
                {
                    msg = "尚无会议数据",
                    depts = depts.Select(d => new { id = d.Id, code = d.Code, name = d.Name, duty = d.Duty ?? "", leader = d.Leader ?? "", sort = d.Sort, enabled = d.Enabled == 1 }),
                    meetingTypes = new[]
                    {
                        new { id = "buwu", name = "部务会", meetingType = "部务会", isDefault = true },
                        new { id = "changwei", name = "常委会", meetingType = "常委会会议", isDefault = false },
                        new { id = "shuji", name = "书记专题会", meetingType = "书记专题会议", isDefault = false },
                    },
                    roles = roleNames,
                });
            }

            // AuditRead is awaited before any meeting data is read, with the chosen meeting's name
            // as an argument. It runs only on the path where a meeting exists.
            await AuditRead(db, p, "查看会议数据", cur.Name, "后台管理端加载");

            // Department id to code, used for each candidate's deptId. The next map gives id to
            // name, used in the duplicate groups.
            var deptCode = depts.ToDictionary(x => x.Id, x => x.Code);
            var deptName = depts.ToDictionary(x => x.Id, x => x.Name);

            // Candidate links for the active meeting in SortNo order. This order decides the order
            // of the candidates list.
            var mcs = await db.MeetingCadres
                .Where(x => x.MeetingId == cur.Id)
                .OrderBy(x => x.SortNo)
                .ToListAsync();

            // cadreIds is taken before scope filtering, so the inMeeting flag in duplicate groups
            // reflects the whole meeting.
            var cadreIds = mcs.Select(x => x.CadreId).ToList();
            var cadres = await db.Cadres.Where(x => cadreIds.Contains(x.Id)).ToListAsync();

            // All non-deleted materials of the meeting, of every type. After scope filtering,
            // their count becomes stats.materials.
            var mats = await db.Materials
                .Where(x => x.MeetingId == cur.Id && x.IsDeleted == 0)
                .ToListAsync();

            // Counts notes per cadre, including notes with no meeting (MeetingId null). The raw
            // list is kept so the map can be rebuilt from it when scope narrows the cadres.
            var noteLocked = await db.CadreNotes
                .Where(x => x.MeetingId == cur.Id || x.MeetingId == null)
                .GroupBy(x => x.CadreId)
                .Select(g => new { cadreId = g.Key, n = g.Count() })
                .ToListAsync();
            var noteLockedMap = noteLocked.ToDictionary(x => x.cadreId, x => x.n);

            // Read receipts per cadre for this meeting. Lookups happen only for cadres still in
            // the list, so this map is not filtered.
            var readCnt = await db.ReadReceipts
                .Where(x => x.MeetingId == cur.Id)
                .GroupBy(x => x.CadreId)
                .Select(g => new { cadreId = g.Key, n = g.Count() })
                .ToDictionaryAsync(x => x.cadreId, x => x.n);

            // 角色权限过滤：非全局范围的账号只看本部门候选人及其材料
            var scope = await ScopeGuard.ResolveAsync(p, db);
            // For a limited scope, a cadre counts only when its DeptId is set and in the allowed
            // set. Cadres with no department, and materials with no CadreId, are dropped.
            if (!scope.IsAll)
            {
                var mineIds = cadres
                    .Where(c => c.DeptId != null && scope.DeptIds.Contains(c.DeptId.Value))
                    .Select(c => c.Id).ToHashSet();
                // Every per-meeting collection is cut down to the same id set, so candidates,
                // materials and note counts stay consistent.
                mcs = mcs.Where(x => mineIds.Contains(x.CadreId)).ToList();
                cadres = cadres.Where(c => mineIds.Contains(c.Id)).ToList();
                mats = mats.Where(x => x.CadreId != null && mineIds.Contains(x.CadreId.Value)).ToList();
                noteLockedMap = noteLocked.Where(x => mineIds.Contains(x.cadreId))
                                          .ToDictionary(x => x.cadreId, x => x.n);
            }

            // candidates
            var candidates = new List<object>();
            // Candidates follow the SortNo order of mcs. A link whose cadre row is not found is
            // skipped.
            foreach (var mc in mcs)
            {
                var c = cadres.FirstOrDefault(x => x.Id == mc.CadreId);
                if (c == null) continue;
                var m = mats.Where(x => x.CadreId == c.Id).ToList();
                // docInc reports a missing exam material before a missing t30, so a cadre lacking
                // both shows the exam message. Example: exam present, t30 absent gives the
                // missing-appointment-form text.
                bool hasEx = m.Any(x => x.Type == "exam"), has30 = m.Any(x => x.Type == "t30");
                string docInc = !hasEx ? "缺考察材料" : (!has30 ? "缺任免表" : "齐全");
                // allOk needs at least one material, and every material must have status "passed"
                // or "missing".
                bool allOk = m.Count > 0 && m.All(x => x.Status == "passed" || x.Status == "missing");
                // Any missing exam or t30 gives the pending-supplement status. Otherwise allOk
                // chooses between reviewed and pending review. Example: exam "passed" plus t30
                // "pending" gives pending review.
                string status = !hasEx || !has30 ? "待补件" : (allOk ? "已审核" : "待审核");
                // The files object has one key for each entry in MaterialType.All. Material types
                // outside that list never appear in it.
                var filesObj = new Dictionary<string, object>();
                foreach (var tp in MaterialType.All)
                {
                    // When a type has several uploads, the one with the highest Id is reported.
                    var f = m.Where(x => x.Type == tp).OrderByDescending(x => x.Id).FirstOrDefault();
                    // hasFile checks the disk under App_Data in the content root. A record whose
                    // file is gone reports has=true and hasFile=false.
                    filesObj[tp] = f == null
                        ? (object)new { has = false }
                        : new
                        {
                            has = true,
                            id = f.Id,
                            hasFile = !string.IsNullOrEmpty(f.FilePath) && System.IO.File.Exists(System.IO.Path.Combine(env.ContentRootPath, "App_Data", f.FilePath)),
                            name = f.FileName ?? "",
                            uploader = f.UploadedBy ?? "",
                            time = f.UploadedAt?.ToString(DateFmt) ?? "",
                            pages = f.Pages,
                            version = f.Version ?? "v1",
                            status = f.Status ?? "",
                            size = Size(f.FileSize),
                        };
                }
                // deptId falls back to the code "rsc" when the cadre has no department or its
                // department id is not in depts. unsorted is true only for a null DeptId.
                candidates.Add(new
                {
                    id = c.Id,
                    deptId = c.DeptId.HasValue && deptCode.TryGetValue(c.DeptId.Value, out var dc) ? dc : "rsc",
                    unsorted = c.DeptId == null,
                    name = c.Name,
                    sex = c.Sex ?? "",
                    born = c.Birth ?? "",
                    nation = c.Nation ?? "",
                    native = c.NativePlace ?? "",
                    joined = c.PartyDate ?? "",
                    startWork = c.WorkDate ?? "",
                    eduF = Join(c.EduFullLevel, c.EduFullDegree),
                    eduS = Join(c.EduInLevel, c.EduInDegree),
                    post = c.CurrentPost ?? "",
                    targetPost = c.ProposedPost ?? "",
                    curPost = c.DismissPost ?? "",
                    docInc,
                    status,
                    reads = readCnt.GetValueOrDefault(c.Id, 0),
                    issueNo = mc.IssueNo ?? "",
                    notes = noteLockedMap.TryGetValue(c.Id, out var rr) ? rr : 0,
                    files = filesObj,
                });
            }

            // docs
            var docs = await db.AppointDocs
                .Where(x => x.MeetingId == cur.Id && x.IsDeleted == 0)
                .ToListAsync();
            // When there are no documents, the link query is skipped and an empty list is used.
            var docIds = docs.Select(d => d.Id).ToList();
            var links = docIds.Count > 0
                ? await db.AppointDocCadres.Where(x => docIds.Contains(x.DocId)).ToListAsync()
                : new List<AppointDocCadre>();
            // Groups the links by document, so each document picks up its own cadre rows by key.
            var linkByDoc = links.GroupBy(x => x.DocId).ToDictionary(g => g.Key, g => g.ToList());
            var docs2 = docs.Select(d =>
            {
                // A document with no links gets an empty postMap.
                var lst = linkByDoc.TryGetValue(d.Id, out var l) ? l : new List<AppointDocCadre>();
                // Keyed by cadre id, so a document may link each cadre only once. A second link
                // for the same cadre would make ToDictionary throw.
                var postMap = lst.ToDictionary(x => x.CadreId, x => new { positionType = x.PositionType ?? "", currentPosition = x.CurrentPosition ?? "" });
                // When parsing the stored JSON yields null, signers and sourcesList fall back to
                // empty arrays.
                return (object)new
                {
                    id = d.Id,
                    topic = d.Topic ?? "",
                    createdAt = d.CreatedAt?.ToString(DateFmt) ?? "",
                    createdBy = d.CreatedBy ?? "",
                    note = d.Note ?? "",
                    adminUnit = d.AdminUnit,
                    transfer = d.Transfer,
                    cities = d.Cities,
                    sources = d.Sources,
                    hideRow = d.HideRow,
                    personRows = d.PersonRows,
                    personPage = d.PersonPage,
                    topRanking = d.TopRanking,
                    dismissOut = d.DismissOut,
                    postMap,
                    signers = Melritia.Domain.Json14Codec.ParseStructJson<SignersData>(d.Signers)?.Signers ?? Array.Empty<string>(),
                    sourcesList = Melritia.Domain.Json14Codec.ParseStructJson<SourcesList>(d.SourcesList)?.SourcesList ?? Array.Empty<object>(),
                };
            }).ToList();
            var coveredIds = links.Select(x => x.CadreId).Distinct().ToHashSet();

            // Distinct ids of cadres that have a non-deleted t30 material in this meeting. Only
            // cadres still in the scoped cadres list become topic entries.
            var t30Ids = await db.Materials
                .Where(m => m.MeetingId == cur.Id && m.CadreId != null && m.Type == "t30" && m.IsDeleted == 0)
                .Select(m => m.CadreId!.Value)
                .Distinct()
                .ToListAsync();

            // topics（按姓名排序）
            var topics = cadres
                .Where(c => t30Ids.Contains(c.Id))
                .OrderBy(c => c.Name)
                .Select(c => (object)new
                {
                    // Topic entries are sorted by cadre name. Each one carries the attendance flag
                    // and a remark derived from the cadre.
                    cadreId = c.Id,
                    name = c.Name,
                    attended = c.Attended,
                    remark = Melritia.Domain.CadreJsonbApi.AttendRemark(c),
                })
                .ToList();

            // packages
            var pkgs = await db.DataPackages
                .Where(p => db.Meetings.Any(mm => mm.Id == p.MeetingId && mm.IsDeleted == 1) == false)
                .OrderByDescending(x => x.CreatedAt)
                .ThenByDescending(x => x.Id)
                .ToListAsync();
            // Packages from all meetings are included except those whose meeting is marked
            // deleted. They are listed newest first, with Id breaking ties.
            var pkgIds = pkgs.Select(x => x.Id).ToList();
            // The item query is skipped when there are no packages.
            var items = pkgIds.Count > 0
                ? await db.PackageItems.Where(x => pkgIds.Contains(x.PackageId)).ToListAsync()
                : new List<PackageItem>();
            // Number of device rows per package. It is compared with TplCount to give padDone.
            var pkgDevMap = await db.PackageDevices.Where(x => pkgIds.Contains(x.PackageId))
                    .GroupBy(x => x.PackageId).Select(g => new { PackageId = g.Key, N = g.Count() })
                    .ToListAsync();
            var pkgDevCnts = pkgDevMap.ToDictionary(x => x.PackageId, x => x.N);
            // Names and types come only from non-deleted meetings. A package whose meeting is
            // missing here shows "—" as its meeting name and an empty type.
            var meetName = meetings.ToDictionary(x => x.Id, x => x.Name);
            var meetType = meetings.ToDictionary(x => x.Id, x => x.Type);
            // Display names for material codes. An unknown code falls back to the raw code as its
            // display name.
            var matCn = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["t30"] = "任免表",
                ["exam"] = "考察材料",
                ["report"] = "汇报材料",
                ["note"] = "说明材料",
                ["att"] = "附件",
            };
            var packages = pkgs.Select(p =>
            {
                var tpls = items.Where(x => x.PackageId == p.Id).Select(x =>
                {
                    string cn = matCn.TryGetValue(x.MaterialType, out var np) ? np : x.MaterialType;
                    return (object)new
                    {
                        matType = x.MaterialType,
                        matName = cn,
                        tplCode = x.TemplateCode,
                        file = "公用" + cn + ".template",
                        todo = p.Status == 2,
                    };
                }).ToList();
                // The meeting type codes "buwu" and "changwei" get display names, and other codes
                // pass through as they are. padDone needs TplCount above zero and a device count
                // at least equal to it. Example: TplCount 3 with 3 devices is true, and TplCount 0
                // is always false.
                return (object)new
                {
                    id = p.Id,
                    meetingId = p.MeetingId,
                    meeting = meetName.TryGetValue(p.MeetingId, out var mn) ? mn : "—",
                    meetingType = meetType.TryGetValue(p.MeetingId, out var mt) ? (mt == "buwu" ? "部务会" : (mt == "changwei" ? "常委会" : mt)) : "",
                    pkgNo = p.PkgNo ?? "",
                    pkg = p.Name,
                    version = p.Version ?? "v1",
                    note = p.Note ?? "",
                    tplCount = p.TplCount,
                    status = p.Status,
                    createdAt = p.CreatedAt.ToString(TimeFmt),
                    createdBy = p.CreatedBy ?? "",
                    sentAt = p.SentAt?.ToString(TimeFmt) ?? "",
                    sentBy = p.SentBy ?? "",
                    todoAt = p.TodoAt?.ToString(TimeFmt) ?? "",
                    todoBy = p.TodoBy ?? "",
                    expireAt = p.ExpireAt?.ToString(DateFmt) ?? "",
                    padDone = (pkgDevCnts.TryGetValue(p.Id, out var n) ? n : 0) >= p.TplCount && p.TplCount > 0,
                    padDevCnt = pkgDevCnts.TryGetValue(p.Id, out var pdc) ? pdc : 0,
                    tpls,
                };
            }).ToList();

            // iPad 终端池
            var devs = await db.PadDevices.OrderBy(x => x.PadNo).ToListAsync();
            // The device pool is returned to every caller, ordered by PadNo and not narrowed by
            // scope.
            var devItems = devs.Select(d => (object)new
            {
                id = d.Id,
                padNo = d.PadNo,
                name = d.Name,
                brand = d.Brand ?? "",
                model = d.Model ?? "",
                veName = d.VeName ?? "",
                phone = d.Phone ?? "",
                userName = d.UserName ?? "",
                userType = d.UserType ?? "",
                rmStatus = d.RmStatus,
                power = d.Power,
                charging = d.Charging,
                appFg = d.AppFg,
                osVer = d.OsVer ?? "",
                latest = d.Latest ?? "",
                storageTotal = d.StorageTotal ?? "",
                remark = d.Remark ?? "",
                lastOnline = d.LastOnline?.ToString(TimeFmt) ?? "",
            }).ToList();

            // 账号权限（sys_user/sys_role/sys_user_role）：账号与审计只给两级管理员
            var sysAdmin = p.IsInRole("BoardAdmin") || p.IsInRole("CommitteeAdmin");
            // Callers without either admin role get empty users, login-log and op-log lists, but
            // role names are still returned.
            var users = sysAdmin ? await db.SysUsers.OrderBy(x => x.Id).ToListAsync() : new List<SysUser>();
            var userItems = users.Select(u => (object)new
            {
                id = u.Id,
                username = u.Username,
                realName = u.RealName,
                status = u.Status,
            }).ToList();
            // All roles are loaded for every caller, and their names fill the roles array in the
            // response.
            var roles = await db.SysRoles.ToListAsync();
            var urs = await db.SysUserRoles.ToListAsync();
            var roleName = roles.ToDictionary(x => x.Id, x => x.Name);
            // 审计（audit_log 两切片）
            var loginLogs = sysAdmin ? await db.AuditLogs.Where(x => x.Action == "login").OrderByDescending(x => x.At).ToListAsync() : new List<AuditLog>();
            // The conditional binds looser than the concatenation, so the detail in parentheses is
            // added only to the failure text.
            var loginItems = loginLogs.Select(l => (object)new
            {
                time = l.At.ToString(TimeFmt),
                username = l.UserName ?? "",
                realName = l.UserName ?? "",
                ip = l.Ip ?? "",
                device = l.Device ?? "",
                result = l.Success == 1 ? "成功" : "失败" + (string.IsNullOrEmpty(l.Detail) ? "" : "（" + l.Detail + "）"),
            }).ToList();
            // Operation logs are capped at the 200 newest, while login logs are returned without a
            // cap.
            var opLogs = sysAdmin ? await db.AuditLogs.Where(x => x.Action != "login").OrderByDescending(x => x.At).Take(200).ToListAsync() : new List<AuditLog>();
            var opItems = opLogs.Select(l => (object)new
            {
                // The target falls back to Detail, then to an empty string.
                time = l.At.ToString(TimeFmt),
                member = l.UserName ?? "",
                role = l.Role ?? "",
                action = l.Action,
                target = l.Target ?? l.Detail ?? "",
                device = l.Device ?? "",
            }).ToList();

            // 各会议候选人数、材料齐全人数、缺件人数
            var mcByMeeting = (await db.MeetingCadres
                    .GroupBy(x => x.MeetingId)
                    .Select(g => new { MeetingId = g.Key, N = g.Count() })
                    .ToListAsync())
                .ToDictionary(x => x.MeetingId, x => x.N);
            // Candidate count per meeting across all meetings, not narrowed by scope.
            var mcCnt = await db.MeetingCadres
                .GroupBy(x => x.MeetingId)
                .Select(g => new { mid = g.Key, n = g.Count() })
                .ToDictionaryAsync(x => x.mid, x => x.n);
            // Counts, per meeting, the candidates who have both a non-deleted t30 and a
            // non-deleted exam material with a non-empty FilePath. This checks the stored path,
            // not the disk as hasFile does.
            var okBoth = await db.MeetingCadres
                .Where(x => db.Materials.Any(m => m.MeetingId == x.MeetingId && m.CadreId == x.CadreId && m.Type == "t30" &&
                                                  m.FilePath != null && m.FilePath != "" && m.IsDeleted == 0) &&
                            db.Materials.Any(m => m.MeetingId == x.MeetingId && m.CadreId == x.CadreId && m.Type == "exam" &&
                                                  m.FilePath != null && m.FilePath != "" && m.IsDeleted == 0))
                .GroupBy(x => x.MeetingId)
                .Select(g => new { mid = g.Key, n = g.Count() })
                .ToListAsync();
            var okBothMap = okBoth.ToDictionary(x => x.mid, x => x.n);
            // Missing count is total minus ready, with 0 ready when a meeting has no entry.
            // Example: 10 candidates and 7 ready gives 3.
            var lackCnt = mcCnt.ToDictionary(kv => kv.Key, kv => kv.Value - okBothMap.GetValueOrDefault(kv.Key, 0));

            // 重名干部分组
            var dupRows = await db.Cadres
                .Where(c => db.Cadres.Any(o => o.Id != c.Id && o.Name == c.Name))
                .Select(c => new { c.Id, c.Name, c.Birth, c.DeptId, c.CurrentPost })
                .ToListAsync();
            // Duplicate rows are found across all cadres first, then narrowed to the caller's
            // departments for a limited scope.
            if (!scope.IsAll)
                dupRows = dupRows.Where(c => c.DeptId != null && scope.DeptIds.Contains(c.DeptId.Value)).ToList();
            // Regrouping by name after the scope filter drops names left with a single in-scope
            // cadre.
            var dupGroups = dupRows
                .GroupBy(c => c.Name)
                .Where(g => g.Count() > 1)
                .Select(g => new
                {
                    name = g.Key,
                    items = g.Select(c => new
                    {
                        id = c.Id,
                        birth = c.Birth ?? "",
                        dept = c.DeptId.HasValue && deptName.TryGetValue(c.DeptId.Value, out var dn) ? dn : "",
                        inMeeting = cadreIds.Contains(c.Id),
                        post = c.CurrentPost ?? "",
                        deptId = c.DeptId ?? 0,
                    }).ToList(),
                })
                .ToList();

            // One entry per non-deleted meeting. The three counts default to 0 for meetings with
            // no candidates.
            var meetingItems = meetings.Select(m => (object)new
            {
                id = m.Id,
                name = m.Name,
                type = m.Type,
                date = m.Date,
                resolutionCount = m.ResolutionCount,
                resolutionAppend = m.ResolutionAppend,
                nextRange = m.NextRange,
                resolutionIssued = m.ResolutionIssued,
                time = m.Time,
                day = m.Day,
                fromTime = m.FromTime,
                toTime = m.ToTime,
                location = m.Location,
                topics = m.Topics,
                tuireng = m.Tuireng,
                status = m.Status,
                createdAt = m.CreatedAt?.ToString(DateFmt),
                createdBy = m.CreatedBy,
                isDeleted = m.IsDeleted,
                cadreCount = mcCnt.GetValueOrDefault(m.Id, 0),
                readyCount = okBothMap.GetValueOrDefault(m.Id, 0),
                lackCount = lackCnt.GetValueOrDefault(m.Id, 0),
            }).ToList();

            // The stats counts reflect the scope-filtered candidates and materials. activeMid
            // tells the client which meeting was chosen by the fallback rules above.
            return Results.Ok(new
            {
                depts = depts.Select(d => new { id = d.Id, code = d.Code, name = d.Name, duty = d.Duty ?? "", leader = d.Leader ?? "", sort = d.Sort, enabled = d.Enabled == 1 }),
                meetingTypes = new[]
                {
                    new { id = "buwu", name = "部务会", meetingType = "部务会", isDefault = true },
                    new { id = "changwei", name = "常委会", meetingType = "常委会会议", isDefault = false },
                    new { id = "shuji", name = "书记专题会", meetingType = "书记专题会议", isDefault = false },
                },
                meetings = meetingItems,
                candidates,
                docs = docs2,
                topicCadres = topics,
                duplicateGroups = dupGroups,
                packages,
                devices = devItems,
                users = userItems,
                loginLogs = loginItems,
                opLogs = opItems,
                topics = new[] { "议题一", "议题二", "议题三" },
                roles = roles.Select(r => r.Name).ToList(),
                stats = new
                {
                    candidates = candidates.Count,
                    materials = mats.Count,
                    docs = docs2.Count,
                },
                activeMid = cur.Id,
            });
        }).RequireRoles("BoardAdmin", "CommitteeAdmin", "DeptAdmin", "ApprovalReviewer", "Uploader", "MaterialsAdmin");
    }
}
