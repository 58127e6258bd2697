/*
 * Imports one parsed LRMX person into the database as a cadre. It first tries to match an existing
 * cadre by ID card, then by name and birth, or creates a new one, and overwrites its fields. It
 * saves once so the cadre has an Id. It then rebuilds the cadre's resume and family rows and
 * writes the photo under appDataRoot. When meetingId is positive, it also puts the cadre on that
 * meeting's roster and stores a copy of the source file as a t30 material with a bumped version.
 * The final SaveChangesAsync commits everything after the first save.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Melritia.Domain.Entities;

namespace Melritia.Infrastructure;

/// <summary>
/// Summary returned to the caller. Resumes and Family are counts taken from the parsed input.
/// Version stays "v1" unless a source file is stored as a material.
/// </summary>
public class LrmxImportResult
{
    public bool Created;
    public int CadreId;
    public int Resumes;
    public int Family;
    public bool Photo;
    public bool OnRoster;
    public string Name = "";
    public string Version = "v1";
}

public static class LrmxImportService
{
    /// <summary>
    /// A meetingId of zero or less skips both the roster and the material steps. Paths stored in
    /// the database are relative to appDataRoot.
    /// </summary>
    public static async Task<LrmxImportResult> ImportAsync(MelritiaDbContext db, LrmxPerson p, int meetingId,
        string appDataRoot, string? sourceFile = null, string? originalName = null, string uploader = "cli")
    {
        var r = new LrmxImportResult { Name = p.Name ?? "" };

        Cadre? cadre = null;
        // A blank ID card skips this lookup, and the name-plus-birth match below is the only one
        // tried.
        if (!string.IsNullOrWhiteSpace(p.IdCard))
            cadre = await db.Cadres.FirstOrDefaultAsync(x => x.IdCard == p.IdCard);
        if (cadre == null)
            cadre = await db.Cadres.FirstOrDefaultAsync(x => x.Name == p.Name && x.Birth == p.Birth);
        // Created is decided before any insert, so it reports whether a match was found.
        r.Created = cadre == null;
        if (cadre == null) { cadre = new Cadre(); db.Cadres.Add(cadre); }

        cadre.Name = p.Name;
        // A blank ID card in the file keeps the stored one, so a name-and-birth match does not
        // erase it.
        cadre.IdCard = string.IsNullOrWhiteSpace(p.IdCard) ? cadre.IdCard : p.IdCard;
        cadre.Sex = p.Sex; cadre.Birth = p.Birth; cadre.Nation = p.Nation;
        cadre.NativePlace = p.NativePlace; cadre.BirthPlace = p.BirthPlace;
        cadre.PartyDate = p.PartyDate; cadre.WorkDate = p.WorkDate;
        cadre.Health = p.Health; cadre.TechPost = p.TechPost; cadre.Expertise = p.Expertise;
        cadre.EduFullLevel = p.EduFullLevel; cadre.EduFullDegree = p.EduFullDegree;
        // The education-level school falls back to the degree school when the file has none.
        cadre.EduFullSchool = p.EduFullSchool ?? p.EduFullDegreeSchool;
        cadre.EduInLevel = p.EduInLevel; cadre.EduInDegree = p.EduInDegree;
        cadre.EduInSchool = p.EduInSchool ?? p.EduInDegreeSchool;
        // 学位毕业院校系存到 *Major，导出时写回同一标签
        cadre.EduFullMajor = p.EduFullDegreeSchool; cadre.EduInMajor = p.EduInDegreeSchool;
        // 呈报单位按处室名称对上处室；对不上时保留原处室
        if (p.ReportDept != null && await db.Depts.FirstOrDefaultAsync(x => x.Name == p.ReportDept.Trim()) is { } dept)
            cadre.DeptId = dept.Id;
        cadre.CurrentPost = p.CurrentPost; cadre.ProposedPost = p.ProposedPost; cadre.DismissPost = p.DismissPost;
        cadre.Rewards = p.Rewards; cadre.Exams = p.Exams; cadre.AppointReason = p.AppointReason;
        cadre.UpdatedAt = DateTime.Now;
        await db.SaveChangesAsync();  // 要 Id
        r.CadreId = cadre.Id;

        // 简历 / 家庭：整批重建（来源永远是这份文件）
        var oldR = await db.CadreResumes.Where(x => x.CadreId == cadre.Id).ToListAsync();
        // Removals and the adds below are only tracked here. Nothing is deleted until the final
        // SaveChangesAsync.
        if (oldR.Count > 0) db.CadreResumes.RemoveRange(oldR);
        foreach (var x in p.Resumes)
            db.CadreResumes.Add(new CadreResume { CadreId = cadre.Id, Sort = x.Sort, Period = x.Period, Content = x.Content });
        var oldF = await db.CadreFamilies.Where(x => x.CadreId == cadre.Id).ToListAsync();
        if (oldF.Count > 0) db.CadreFamilies.RemoveRange(oldF);
        // Family Age receives the birth string already normalized by the parser, for example
        // "1960.05".
        foreach (var x in p.Family)
            db.CadreFamilies.Add(new CadreFamily {
                CadreId = cadre.Id, Sort = x.Sort, Relation = x.Relation, Name = x.Name,
                Age = x.Birth, Political = x.Political, WorkUnit = x.WorkUnit
            });
        r.Resumes = p.Resumes.Count; r.Family = p.Family.Count;

        if (p.Photo is { Length: > 0 })
        {
            // The photo file is named by cadre Id, so re-importing with the same extension
            // overwrites it. A null extension defaults to ".png".
            var rel = Path.Combine("uploads", "photos", cadre.Id + (p.PhotoExt ?? ".png")).Replace('\\', '/');
            var full = Path.Combine(appDataRoot, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            await System.IO.File.WriteAllBytesAsync(full, p.Photo);
            cadre.PhotoPath = rel;
            r.Photo = true;
        }

        if (meetingId > 0)
        {
            // This check keeps a re-import from adding the cadre to the same meeting twice.
            if (!await db.MeetingCadres.AnyAsync(x => x.MeetingId == meetingId && x.CadreId == cadre.Id))
            {
                // The next SortNo is the roster maximum plus one. An empty roster gives null,
                // which becomes 0, so the first entry gets 1; a maximum of 7 gives 8.
                var sort = (await db.MeetingCadres.Where(x => x.MeetingId == meetingId).Select(x => x.SortNo).MaxAsync()) ?? 0;
                db.MeetingCadres.Add(new MeetingCadre { MeetingId = meetingId, CadreId = cadre.Id, SortNo = sort + 1, Result = "pending" });
            }
            // OnRoster is true whether the cadre was just added or was already listed.
            r.OnRoster = true;

            if (!string.IsNullOrEmpty(sourceFile) && System.IO.File.Exists(sourceFile))
            {
                var fileName = string.IsNullOrWhiteSpace(originalName) ? "任免审批表.lrmx" : originalName;
                // The stored path is uploads/{meeting}/{cadre}/t30_{timestamp}{ext}. The timestamp
                // is to the second, and Copy overwrites, so two imports within the same second
                // share one file.
                var relDoc = Path.Combine("uploads", meetingId.ToString(), cadre.Id.ToString(),
                    $"t30_{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(fileName).ToLowerInvariant()}").Replace('\\', '/');
                var fullDoc = Path.Combine(appDataRoot, relDoc);
                Directory.CreateDirectory(Path.GetDirectoryName(fullDoc)!);
                System.IO.File.Copy(sourceFile, fullDoc, true);

                // Takes the newest t30 row for this meeting and cadre by Id, including rows moved
                // to the trash.
                var old = await db.Materials.Where(x => x.MeetingId == meetingId && x.CadreId == cadre.Id && x.Type == "t30")
                    .OrderByDescending(x => x.Id).FirstOrDefaultAsync();
                string ver = "v1";
                // Version is derived from the old row. For example, "v3" becomes "v4", while no
                // old row or an unparsable value gives "v1".
                if (old?.Version is { Length: > 1 } ov && ov.StartsWith("v") && int.TryParse(ov[1..], out var n))
                    ver = "v" + (n + 1);
                r.Version = ver;
                // An existing row is reused and updated in place instead of adding a new one.
                if (old != null)
                {
                    old.FileName = fileName; old.FilePath = relDoc;
                    // The size is read from the copied file, after Copy has finished.
                    old.FileSize = new FileInfo(fullDoc).Length;
                    old.Version = ver; old.UploadedBy = uploader; old.UploadedAt = DateTime.Now;
                    old.Status = "pending";
                    // 回收站里的旧行：按新文件复活，_trash 里的旧文件随之删掉
                    if (!string.IsNullOrEmpty(old.TrashPath)) try { System.IO.File.Delete(Path.Combine(appDataRoot, old.TrashPath)); } catch { }
                    // Clearing these fields restores the row from the trash.
                    old.IsDeleted = 0; old.TrashPath = null; old.DeletedAt = null; old.PrevStatus = null;
                }
                else
                    db.Materials.Add(new Material
                    {
                        MeetingId = meetingId, DeptId = cadre.DeptId, CadreId = cadre.Id,
                        Type = "t30", Title = cadre.Name + "_任免审批表",
                        FileName = fileName, FilePath = relDoc, FileSize = new FileInfo(fullDoc).Length,
                        Pages = 0, Version = ver, UploadedBy = uploader, UploadedAt = DateTime.Now,
                        Status = "pending",
                    });
            }
        }
        // Commits the resume and family changes, the photo path, the roster entry and the
        // material.
        await db.SaveChangesAsync();
        return r;
    }
}
