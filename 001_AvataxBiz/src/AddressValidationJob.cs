/*
 * Keeps address validation jobs and their address items in two MongoDB collections, and runs the
 * jobs as Hangfire background jobs. A job is saved with its items, moved to Scheduled by Schedule,
 * and later picked up by ProcessJobs. ProcessJobs uses GetReadyToProcess to find jobs that are due
 * and jobs that have stalled, enqueues JobExecute for each, and stores the Hangfire id on the job.
 * JobExecute resolves each pending item through AvaTax and writes successful results back to SAP,
 * by DI Server or by Service Layer. It keeps the job's counters, status text and LastProcessDate
 * up to date as it goes; LastProcessDate serves as the heartbeat for stall detection, and the
 * stored Status lets Stop end a run. Methods report through FunctionResult, turning exceptions
 * into logged failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valrabex.Common;
using Hangfire;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Dynamic;

using Avalara.AvaTax.RestClient;
using Valrabex.AvataxLogic.Models;
using Valrabex.AvataxLogic.Models.Enums;
using Avatax.Biz.Models;

namespace Avatax.Biz
{
    /// <summary>
    /// Pairs the stored job model with static data-access helpers and with instance methods that
    /// act on the stored document having this instance's Id. Most of those instance methods issue
    /// targeted $set updates rather than saving the whole object, so fields of the in-memory
    /// instance are not refreshed by them.
    /// </summary>
    public class AddressValidationJob: AddressValidationJobModel
    {
        #region Find

        /// <summary>
        /// Lists jobs matching optional criteria, newest CreationDate first. An empty id and
        /// DateTime.MinValue dates each mean no condition. Skip and limit are applied only when
        /// positive. Params and Filters are left out of the result, so the jobs returned here have
        /// those members unset.
        /// </summary>
        public static FunctionResult Find(string id, DateTime creationFromDate, DateTime creationToDate, DateTime scheduleFromDate, DateTime scheduleToDate, string status, int skip = 0, int limit = 0)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // GetCollection wraps the typed collection in a FunctionResult; on failure that
                // same result is returned to the caller unchanged.
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                // Matching on Id existing acts as a match-all base, so each optional condition
                // below can be ANDed onto it.
                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Exists(x => x.Id, true);
                // The id is placed between slashes as a regular expression, so any Id containing
                // the given text matches, not only an exact Id.
                if (id != "") filter = filter & Builders<AddressValidationJob>.Filter.Regex(x => x.Id, new BsonRegularExpression("/" + id + "/"));
                if (creationFromDate != DateTime.MinValue) filter = filter & Builders<AddressValidationJob>.Filter.Gte(x => x.CreationDate, creationFromDate);
                // Only the day of the to-date is used, with the time replaced by 23:59:59. A
                // to-date holding 08:15 still includes jobs created at 20:00 that day.
                if (creationToDate != DateTime.MinValue) filter = filter & Builders<AddressValidationJob>.Filter.Lte(x => x.CreationDate, new DateTime(creationToDate.Year, creationToDate.Month, creationToDate.Day, 23, 59, 59));
                if (scheduleFromDate != DateTime.MinValue) filter = filter & Builders<AddressValidationJob>.Filter.Gte(x => x.ScheduleDate, scheduleFromDate);
                if (scheduleToDate != DateTime.MinValue) filter = filter & Builders<AddressValidationJob>.Filter.Lte(x => x.ScheduleDate, new DateTime(scheduleToDate.Year, scheduleToDate.Month, scheduleToDate.Day, 23, 59, 59));
                // A blank status or "any" in any letter case adds no condition. A name that
                // Enum.TryParse cannot read also adds none, so the search widens instead of
                // failing.
                if (status.Trim() != "") if (status.Trim().ToLower() != "any") { AddressValidationJobProcessStatus sta; if (Enum.TryParse(status, out sta)) filter = filter & Builders<AddressValidationJob>.Filter.Eq(x => x.Status, sta); }

                var sortBuilder = Builders<AddressValidationJob>.Sort;
                var sort = sortBuilder.Descending(x => x.CreationDate);

                // Sorting is set before skip and limit so that paging walks through a stable
                // newest-first order.
                IFindFluent<AddressValidationJob, AddressValidationJob> findFluent = coll.Find(filter).Sort(sort);

                if (skip > 0) findFluent = findFluent.Skip(skip);
                if (limit > 0) findFluent = findFluent.Limit(limit);

                // Params and Filters are excluded only here; GetOne and GetOneWithItems return
                // them.
                ProjectionDefinition<AddressValidationJob> projectionDefinition = Builders<AddressValidationJob>.Projection.Exclude(x => x.Params).Exclude(x=> x.Filters);

                List<AddressValidationJob> jobs = findFluent.Project<AddressValidationJob>(projectionDefinition).ToList();
                fr.SetSucceed(jobs);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        #endregion

        #region GetOne

        /// <summary>
        /// Loads one full job by exact Id. It succeeds with a null returnObject when no document
        /// matches, so callers must check for null themselves.
        /// </summary>
        public static FunctionResult GetOne(string id)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, id);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();
                fr.SetSucceed(job);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        #endregion

        #region GetOneWithItems

        

        /// <summary>
        /// Returns an ExpandoObject with Job and Items members. Job may be null when the id is
        /// unknown; the item query still runs and then yields an empty list.
        /// </summary>
        public static FunctionResult GetOneWithItems(string id)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, id);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();

                dynamic res = new ExpandoObject();
                res.Job = job;

                // fr now holds the items result. On failure that result is returned; on success
                // the same object is reused to carry the combined payload.
                fr = ItemsGet(id, "any");
                if (!fr.succeed) return fr;
                res.Items = fr.returnObject;

                fr.SetSucceed(res);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Same shape as GetOneWithItems, but Stats holds the per-status counts from
        /// GetJobItemsStats instead of the items, which avoids loading every address.
        /// </summary>
        public static FunctionResult GetOneWithItemsStats(string id)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, id);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();

                dynamic res = new ExpandoObject();
                res.Job = job;

                fr = GetJobItemsStats(id);
                if (!fr.succeed) return fr;
                res.Stats = fr.returnObject;

                fr.SetSucceed(res);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        #endregion

        #region Save/Add/Delete

        /// <summary>
        /// Inserts this instance as a new job. A duplicate Id is rejected with the translated
        /// idExists message, formatted with the Id.
        /// </summary>
        public FunctionResult Add(Token token)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // The Id is lowercased before the existence check and the insert, so "Job1" and
                // "job1" count as the same job.
                Id = Id.ToLower();
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;
                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, Id);
                // The existence check and the insert are two separate calls; a unique index on Id
                // is what would reject a document inserted in between.
                long countDocuments = coll.Find(filter).CountDocuments();
                if (countDocuments > 0)
                {
                    fr.SetFailed(String.Format(Lang.Translate("idExists", token.lng), Id));
                    return fr;
                }
                // ByUser is set from the token subject so the stored job records who added it.
                ByUser = token.sub;
                coll.InsertOne(this);
                fr.SetSucceed(this);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }


        /// <summary>
        /// Deletes the listed jobs together with all their items. The whole request is refused
        /// before anything is removed if any listed job is Scheduled or InProcess.
        /// </summary>
        public static FunctionResult Delete(Token token, List<string> ids)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = ValidateBeforeDelete(ids);
                if (!fr.succeed)
                {
                    return fr;
                }

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationItem> itemsColl = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                // Jobs are removed first and then their items, in two separate DeleteMany calls
                // that are not one transaction.
                var filter = Builders<AddressValidationJob>.Filter.In(x => x.Id, ids);
                coll.DeleteMany(filter);

                var itemFilter = Builders<AddressValidationItem>.Filter.In(x => x.JobId, ids);
                itemsColl.DeleteMany(itemFilter);

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Loads each id through GetOne and stops at the first job that is InProcess or Scheduled.
        /// A failed load is returned as is, so Delete removes nothing in that case.
        /// </summary>
        public static FunctionResult ValidateBeforeDelete(List<string> ids)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                foreach (string s in ids)
                {
                    fr = GetOne(s);
                    if (!fr.succeed) return fr;
                    AddressValidationJob job = fr.returnObject as AddressValidationJob;
                    if (job.Status == AddressValidationJobProcessStatus.InProcess || job.Status == AddressValidationJobProcessStatus.Scheduled)
                    {
                        fr.SetFailed("Can't delete a job in status In Process or Scheduled");
                        return fr;
                    }
                }
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Upserts the whole job document by Id without touching its items or recomputing its
        /// counters.
        /// </summary>
        public static FunctionResult Save(Token token, AddressValidationJob job)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                // A MinValue CreationDate marks a job never saved before: both CreationDate and
                // ScheduleDate become now, so a new job is due at once unless a later Schedule
                // call sets another date.
                if(job.CreationDate== DateTime.MinValue)
                {
                    job.CreationDate = DateTime.Now;
                    job.ScheduleDate = job.CreationDate;
                }

                job.ByUser = token.sub;

                var filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, job.Id);

                ReplaceOptions ro = new ReplaceOptions();
                ro.IsUpsert = true;

                // IsUpsert makes ReplaceOne insert the job when no document has this Id, and
                // replace every stored field otherwise.
                coll.ReplaceOne(filter, job, ro);
                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Saves the job and brings its stored items in line with the given list. Stored items
        /// whose Id is missing from the list are deleted, and list items with a blank Id get an id
        /// and are inserted. Items already holding an Id are left as stored, not updated. Example:
        /// stored A, B, C; list holds A and one new item → B and C are deleted, A stays as it is,
        /// the new item is inserted.
        /// </summary>
        public static FunctionResult SaveWithItems(Token token, AddressValidationJob job, List<AddressValidationItem> items, bool checkStatus=true)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // Jobs that are Scheduled or InProcess can be saved only when checkStatus is false.
                fr = ValidateBeforeSave(job, items, checkStatus);
                // A failed validation is returned before anything is written, so neither the job
                // nor its items change.
                if (!fr.succeed) return fr;

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                if (job.CreationDate == DateTime.MinValue)
                {
                    job.CreationDate = DateTime.Now;
                    job.ScheduleDate = job.CreationDate;
                }

                // The counters come from the given list, not from the database, so the upserted
                // job carries counts that match the items about to be stored.
                fr = job.JobStatsSet(items);

                // A null token is accepted; ByUser then keeps whatever value the job already
                // holds.
                if (token != null) job.ByUser = token.sub;

                var filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, job.Id);

                ReplaceOptions ro = new ReplaceOptions();
                ro.IsUpsert = true;

                // The job is written before its items, so the job document exists even if the item
                // steps below fail.
                coll.ReplaceOne(filter, job, ro);

                //Save items
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationItem> itemsColl = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                // Every item is stamped with this job's Id before the sync, so the inserted items
                // belong to this job.
                items.ForEach(x => x.JobId = job.Id);

                // Only this job's items are candidates for deletion, and among them only those
                // whose Id is not in the list of non-empty Ids being kept.
                var filterItems = Builders<AddressValidationItem>.Filter.Eq(x => x.JobId, job.Id) &
                      Builders<AddressValidationItem>.Filter.Nin(x => x.Id, items.Where(x => x.Id != "").Select(x => x.Id).ToList());
                // With an all-new item list the Nin list is empty, so every item stored earlier
                // for this job is deleted.
                itemsColl.DeleteMany(filterItems);

                // An Id that is blank after trimming marks an item that has not been stored yet.
                List<AddressValidationItem> itemsToAdd = items.Where(x => x.Id.Trim() == "").ToList();
                if (itemsToAdd.Count > 0)
                {
                    //Add id
                    itemsToAdd.ForEach(x => x.SetId());
                    // Ids are assigned to every new item before the single InsertMany call.
                    itemsColl.InsertMany(itemsToAdd);
                }

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        #endregion


        #region Process items

        /// <summary>
        /// Groups this job's items by Status in a server-side aggregation and returns one
        /// AddressValidationJobStatModel per status that occurs, with its count. Statuses with no
        /// items are absent, and a job with no items yields an empty list.
        /// </summary>
        private static FunctionResult GetJobItemsStats(string jobId)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationItem> coll = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                FilterDefinition<AddressValidationItem> filter = Builders<AddressValidationItem>.Filter.Eq(x => x.JobId, jobId);

                //****** Mongo 3 aggregation
                var res = coll.Aggregate()
                        .Match(filter)
                        .Group(x => x.Status, g => new AddressValidationJobStatModel()
                        {
                            Count=g.Select(x=>x.Status).Count(),
                            Status=g.Key
                        })
                        .ToList();

                fr.SetSucceed(res);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }


        /// <summary>
        /// Recomputes the counters on this instance through JobStatsSet and writes only
        /// ItemsTotalCount, ItemsSucceedCount and ItemsErrorCount to the stored job. JobExecute
        /// calls it with null after each item, so the counts are rebuilt from the items as stored.
        /// </summary>
        private FunctionResult UpdateItemsStats( List<AddressValidationItem> items = null)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                JobStatsSet(items);

                var filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, Id);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();
                var update = Builders<AddressValidationJob>.Update.Set(x => x.ItemsTotalCount, ItemsTotalCount)
                    .Set(x => x.ItemsSucceedCount, ItemsSucceedCount)
                    .Set(x => x.ItemsErrorCount, ItemsErrorCount);

                // Only the three counters are set, so status, status text and heartbeat fields
                // written by other calls are left as they are.
                coll.UpdateOne(filter, update);

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Static variant for callers that hold only a job id: loads the job, recounts from its
        /// stored items, and writes the three counters back.
        /// </summary>
        private static FunctionResult UpdateItemsStats(string jobId)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                var filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, jobId);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();
                // Passing null makes JobStatsSet reload every item of the job from the items
                // collection before counting.
                job.JobStatsSet(null);

                var update = Builders<AddressValidationJob>.Update.Set(x => x.ItemsTotalCount, job.ItemsTotalCount)
                    .Set(x => x.ItemsSucceedCount, job.ItemsSucceedCount)
                    .Set(x => x.ItemsErrorCount, job.ItemsErrorCount);

                coll.UpdateOne(filter, update);

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Fills the three counters in memory only; callers persist them. With null items it loads
        /// all of the job's items by this instance's Id. Items neither Succeed nor Error, such as
        /// Pending, count only toward the total. Example: 10 items, 6 Succeed, 1 Error, 3 Pending →
        /// 10, 6, 1.
        /// </summary>
        private FunctionResult JobStatsSet(List<AddressValidationItem> items=null)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                if(items == null)
                {
                    fr = ItemsGet(Id, "any");
                    if (!fr.succeed) return fr;
                    items = (List<AddressValidationItem>)fr.returnObject;
                }
                ItemsTotalCount = items.Count();
                ItemsSucceedCount = items.Count(x => x.Status == AddressValidationItemModel.ValidationStatus.Succeed);
                ItemsErrorCount = items.Count(x => x.Status == AddressValidationItemModel.ValidationStatus.Error);

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        

        /// <summary>
        /// Guards SaveWithItems. The status check applies only when checkStatus is true, while an
        /// empty item list is refused in every case, so a job cannot be saved through SaveWithItems
        /// without addresses.
        /// </summary>
        private static FunctionResult ValidateBeforeSave(AddressValidationJob job, List<AddressValidationItem> items, bool checkStatus = true)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                if (checkStatus)
                {
                    if (job.Status == AddressValidationJobProcessStatus.InProcess || job.Status == AddressValidationJobProcessStatus.Scheduled)
                    {
                        fr.SetFailed("Can't update a job in status In Process or Scheduled");
                        return fr;
                    }
                    
                }
                if (items.Count < 1)
                {
                    fr.SetFailed("No addresses to validate found");
                    return fr;
                }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Moves a job to Scheduled with the ScheduleDate taken from the given job. This happens
        /// only if its stored status is Pending, Completed, Error or Stopped, checked in the same
        /// update filter. JobId is cleared because GetReadyToProcess picks up scheduled jobs only
        /// while JobId is "". Error is also cleared, and LastProcessDate is set to now.
        /// </summary>
        public static FunctionResult Schedule(Token token, AddressValidationJob job)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                var filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, job.Id) & 
                    (
                    Builders<AddressValidationJob>.Filter.Eq(x => x.Status, AddressValidationJobProcessStatus.Pending) |
                        Builders<AddressValidationJob>.Filter.Eq(x => x.Status, AddressValidationJobProcessStatus.Completed) |
                        Builders<AddressValidationJob>.Filter.Eq(x => x.Status, AddressValidationJobProcessStatus.Error)|
                        Builders<AddressValidationJob>.Filter.Eq(x => x.Status, AddressValidationJobProcessStatus.Stopped)
                    );

                var update = Builders<AddressValidationJob>.Update.Set(x => x.JobId, "")
                    .Set(x => x.Status, AddressValidationJobProcessStatus.Scheduled)
                    .Set(x => x.Error, "")
                    .Set(x => x.StatusDesc, "Scheduled to start")
                    .Set(x=> x.LastProcessDate, DateTime.Now)
                    .Set(x => x.ScheduleDate, job.ScheduleDate);

                var updateResult = coll.UpdateOne(filter, update);

                // MatchedCount below one covers both an unknown id and a job already Scheduled or
                // InProcess; both return the same failure.
                if (updateResult == null || updateResult.MatchedCount < 1)
                {
                    fr.SetFailed("Failed to schedule");
                    return fr;
                }

                fr.SetSucceed(); 
                
                // The scheduling is already stored at this point. fr is replaced by the
                // job-with-stats read, so the caller receives Job and Stats, or that read's
                // failure even though scheduling succeeded.
                fr = GetOneWithItemsStats(job.Id);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Deletes the job's Hangfire background job when an id is recorded, then steps the stored
        /// status back. InProcess becomes Stopped and Scheduled becomes Pending; any other status
        /// is left alone and success is still returned. A run already executing notices Stopped
        /// through RefreshStatus at the start of its next outer pass.
        /// </summary>
        public static FunctionResult Stop(Token token, string id)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // A failed load is returned before anything changes in Hangfire or the database.
                fr = GetOne(id);
                if (!fr.succeed) return fr;
                AddressValidationJob job = fr.returnObject as AddressValidationJob;

                //Delete hangfire background job
                if (job.JobId != null && job.JobId.Trim() != "") BackgroundJob.Delete(job.JobId);

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                // The status read by GetOne decides which update applies below; each update also
                // filters on that status so a change made since the read is not overwritten.
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                //Update job status
                if (job.Status == AddressValidationJobProcessStatus.InProcess)
                {
                    // Stopped is also the status JobExecute checks for, so this update is what
                    // makes a running job finish with SetResultStopped.
                    FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, id) & Builders<AddressValidationJob>.Filter.Eq(x => x.Status, AddressValidationJobProcessStatus.InProcess);

                    UpdateDefinition<AddressValidationJob> update = Builders<AddressValidationJob>.Update.Set(x => x.JobId, "")
                        .Set(x => x.Status, AddressValidationJobProcessStatus.Stopped)
                        .Set(x => x.StatusDesc, "Process stopped")
                        .Set(x => x.LastProcessDate, DateTime.Now);
                    coll.UpdateOne(filter, update);
                }
                if (job.Status == AddressValidationJobProcessStatus.Scheduled)
                {
                    // A stopped schedule returns to Pending, so it will not run until Schedule is
                    // called again.
                    FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, id) & Builders<AddressValidationJob>.Filter.Eq(x => x.Status, AddressValidationJobProcessStatus.Scheduled);

                    UpdateDefinition<AddressValidationJob> update = Builders<AddressValidationJob>.Update.Set(x => x.JobId, "")
                        .Set(x => x.Status, AddressValidationJobProcessStatus.Pending)
                        .Set(x => x.StatusDesc, "Pending")
                        .Set(x => x.LastProcessDate, DateTime.Now);
                    coll.UpdateOne(filter, update);
                }
                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Returns a job's items, all of them for "any" in any letter case. Other values are read
        /// with Enum.Parse, which matches names case-sensitively and throws on an unknown name; the
        /// throw is caught and returned as a failure.
        /// </summary>
        public static FunctionResult ItemsGet(string jobId, string status = "any")
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationItem> coll = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                FilterDefinition<AddressValidationItem> filter = Builders<AddressValidationItem>.Filter.Eq(x => x.JobId, jobId);
                if (status.Trim().ToLower() != "any") filter = filter & Builders<AddressValidationItem>.Filter.Eq(x => x.Status, (AddressValidationItemModel.ValidationStatus)Enum.Parse(typeof(AddressValidationItemModel.ValidationStatus), status));

                // No sort is applied, so items come back in the collection's natural order.
                List <AddressValidationItem> items = coll.Find(filter).ToList();
                fr.SetSucceed(items);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Loads one item by its Id; succeeds with null when none matches.
        /// </summary>
        private static FunctionResult ItemGetOne(string id)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationItem> coll = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                FilterDefinition<AddressValidationItem> filter = Builders<AddressValidationItem>.Filter.Eq(x => x.Id, id);
                AddressValidationItem item = coll.Find(filter).FirstOrDefault();
                fr.SetSucceed(item);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Builds the work list for ProcessJobs from two sets. The first set holds Scheduled jobs
        /// that are due and have no Hangfire id yet. The second set holds InProcess jobs whose
        /// heartbeat is older than five minutes; their Hangfire jobs are deleted so they can be
        /// enqueued again. Example: LastProcessDate 10:00, now 10:06 → limit 10:01 → the job counts
        /// as stalled.
        /// </summary>
        private static FunctionResult GetReadyToProcess()
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                //1.-Find scheduled jobs to start up
                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Lte(x => x.ScheduleDate, DateTime.Now.ToLocalTime()) & Builders<AddressValidationJob>.Filter.Eq(x => x.Status, AddressValidationJobProcessStatus.Scheduled) & Builders<AddressValidationJob>.Filter.Eq(x => x.JobId, "");
                // The JobId "" condition keeps a job that has already been enqueued from being
                // enqueued again on the next poll.
                List<AddressValidationJob> readyJobs = coll.Find(filter).ToList();

                //2.- Find jobs that stopped processing
                DateTime lastDateLimit = DateTime.Now.AddMinutes(-5);
                // Stalled runs keep status InProcess and their old JobId; being picked up here is
                // what lets a run that died without reaching an end state restart.
                filter = Builders<AddressValidationJob>.Filter.Lte(x => x.ScheduleDate, DateTime.Now.ToLocalTime()) & Builders<AddressValidationJob>.Filter.Eq(x => x.Status, AddressValidationJobProcessStatus.InProcess) & Builders<AddressValidationJob>.Filter.Ne(x => x.JobId, "") & Builders<AddressValidationJob>.Filter.Lt(x => x.LastProcessDate, lastDateLimit);
                List<AddressValidationJob> staleJobs = coll.Find(filter).ToList();
                //Remove hangfire jobs
                foreach (AddressValidationJob job in staleJobs) BackgroundJob.Delete(job.JobId);

                // Due scheduled jobs come first in the list, followed by the stalled ones.
                readyJobs.AddRange(staleJobs);


                fr.SetSucceed(readyJobs);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Records the Hangfire id on the job. Stop uses it to delete the background job, and
        /// GetReadyToProcess stops treating the job as waiting once JobId is not "".
        /// </summary>
        public static FunctionResult SetHangfireJobId(string id, string hangfireJobId)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, id);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();
                // A Hangfire id is only accepted while the job is Scheduled, InProcess (a stalled
                // run enqueued again) or Stopped. A job that was unscheduled meanwhile does not get
                // a new id. If no document matches the id, this throws and is reported as a failure.
                if(job.Status != AddressValidationJobProcessStatus.Scheduled && job.Status != AddressValidationJobProcessStatus.InProcess && job.Status != AddressValidationJobProcessStatus.Stopped)
                {
                    fr.SetFailed("Job is not in status Scheduled, In Process or Stopped");
                    return fr;
                }
                // The update filters on Id only; the status is not checked again between the read
                // above and this write.
                var update = Builders<AddressValidationJob>.Update.Set(x => x.JobId, hangfireJobId);
                UpdateResult updateResult = coll.UpdateOne(filter, update);

                // Only a null UpdateResult is treated as failure; an update that matched no
                // document still returns success.
                if (updateResult == null)
                {
                    fr.SetFailed("Failed to set hanfgire job id");
                    return fr;
                }

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Marks the stored job InProcess and stamps RunStartDate and LastProcessDate. The Status
        /// of this in-memory instance is not changed; RefreshStatus is what reloads it.
        /// </summary>
        public FunctionResult SetInProcess()
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, Id);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();

                // DateTime.Now already has local Kind, so ToLocalTime returns the same value and
                // these stamps compare directly with those made from DateTime.Now.
                UpdateDefinition<AddressValidationJob> update = Builders<AddressValidationJob>.Update.Set(x => x.LastProcessDate, DateTime.Now.ToLocalTime()).Set(x => x.Status, AddressValidationJobProcessStatus.InProcess).Set(x => x.RunStartDate, DateTime.Now.ToLocalTime());
                coll.UpdateOne(filter, update);

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Stores a progress text and refreshes LastProcessDate in the same update. Each call
        /// therefore also serves as a heartbeat that keeps a running job out of the stalled set in
        /// GetReadyToProcess.
        /// </summary>
        public FunctionResult SetStatusDesc(string str)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, Id);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();

                UpdateDefinition<AddressValidationJob> update = Builders<AddressValidationJob>.Update.Set(x => x.StatusDesc, str)
                    .Set(x=>x.LastProcessDate, DateTime.Now.ToLocalTime());
                coll.UpdateOne(filter, update);
                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Ends the run in Error with the given message and RunEndDate. JobId is cleared so Stop
        /// has no Hangfire job to delete, and Schedule accepts Error jobs for a new run.
        /// </summary>
        public FunctionResult SetResultError(string error)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, Id);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();

                // Status, JobId, StatusDesc and Error change together in one update, so readers
                // never see Error status with the old Hangfire id.
                UpdateDefinition<AddressValidationJob> update = Builders<AddressValidationJob>.Update.Set(x => x.LastProcessDate, DateTime.Now.ToLocalTime()).Set(x => x.RunEndDate, DateTime.Now.ToLocalTime()).Set(x => x.Status, AddressValidationJobProcessStatus.Error).Set(x => x.JobId, "").Set(x => x.StatusDesc, "Error").Set(x => x.Error, error);
                coll.UpdateOne(filter, update);

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Ends the run as Stopped, storing msg in the Error field and clearing JobId; Schedule
        /// accepts Stopped jobs again.
        /// </summary>
        public FunctionResult SetResultStopped(string msg)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, Id);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();

                UpdateDefinition<AddressValidationJob> update = Builders<AddressValidationJob>.Update.Set(x => x.LastProcessDate, DateTime.Now.ToLocalTime()).Set(x => x.RunEndDate, DateTime.Now.ToLocalTime()).Set(x => x.Status, AddressValidationJobProcessStatus.Stopped).Set(x => x.JobId, "").Set(x => x.StatusDesc, "Process stopped").Set(x=>x.Error, msg);
                coll.UpdateOne(filter, update);

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        /// <summary>
        /// Ends the run as Completed, clearing Error and JobId and stamping RunEndDate. The item
        /// counters are not touched here, so those already written by UpdateItemsStats remain.
        /// </summary>
        public FunctionResult SetResultCompleted()
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, Id);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();

                UpdateDefinition<AddressValidationJob> update = Builders<AddressValidationJob>.Update.Set(x => x.LastProcessDate, DateTime.Now.ToLocalTime()).Set(x => x.RunEndDate, DateTime.Now.ToLocalTime()).Set(x => x.Status, AddressValidationJobProcessStatus.Completed).Set(x => x.JobId, "").Set(x => x.StatusDesc, "Process completed").Set(x=>x.Error, "");
                coll.UpdateOne(filter, update);

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }


        /// <summary>
        /// Heartbeat only: refreshes LastProcessDate without touching any other field, unlike
        /// SetStatusDesc, which also changes the status text.
        /// </summary>
        public FunctionResult SetLastProcessDate()
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, Id);

                var update = Builders<AddressValidationJob>.Update.Set(x => x.LastProcessDate, DateTime.Now.ToLocalTime());
                coll.UpdateOne(filter, update);

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }

            return fr;
        }


        /// <summary>
        /// Copies only the stored Status onto this instance; this is how JobExecute sees a Stop
        /// made elsewhere. Errors are logged and Status keeps its previous value, and nothing is
        /// returned to the caller.
        /// </summary>
        public void RefreshStatus()
        {
            try
            {
                FunctionResult fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationJob);
                if (!fr.succeed) return;
                IMongoCollection<AddressValidationJob> coll = (IMongoCollection<AddressValidationJob>)fr.returnObject;

                FilterDefinition<AddressValidationJob> filter = Builders<AddressValidationJob>.Filter.Eq(x => x.Id, Id);
                AddressValidationJob job = coll.Find(filter).FirstOrDefault();

                Status = job.Status;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
            }
        }

        /// <summary>
        /// Sets every item of the job in Error back to Pending with an empty Result, then recounts
        /// the job's counters. The job's own status is not changed, so a new run still needs
        /// Schedule.
        /// </summary>
        public static FunctionResult ResetOnError(string jobId)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationItem> coll = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                FilterDefinition<AddressValidationItem> filter = Builders<AddressValidationItem>.Filter.Eq(x => x.JobId, jobId) & Builders<AddressValidationItem>.Filter.Eq(x => x.Status, AddressValidationItemModel.ValidationStatus.Error);

                var update = Builders<AddressValidationItem>.Update.Set(x => x.Status, AddressValidationItemModel.ValidationStatus.Pending).Set(x => x.Result, "");

                // UpdateMany is used because any number of items, including none, may be in Error.
                coll.UpdateMany(filter, update);
                fr = UpdateItemsStats(jobId);
                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }

            return fr;
        }

        /// <summary>
        /// Like ResetOnError, but every item of the job returns to Pending, including those that
        /// succeeded, so the next run validates all addresses again.
        /// </summary>
        public static FunctionResult ResetToPending(string jobId)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.addressValidationItems);
                if (!fr.succeed) return fr;
                IMongoCollection<AddressValidationItem> coll = (IMongoCollection<AddressValidationItem>)fr.returnObject;

                FilterDefinition<AddressValidationItem> filter = Builders<AddressValidationItem>.Filter.Eq(x => x.JobId, jobId);

                var update = Builders<AddressValidationItem>.Update.Set(x => x.Status, AddressValidationItemModel.ValidationStatus.Pending).Set(x => x.Result, "");

                // After this update the stored counters still hold the old values until
                // UpdateItemsStats below rewrites them.
                coll.UpdateMany(filter, update);
                fr = UpdateItemsStats(jobId);
                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }

            return fr;
        }

        #endregion

        #region Process
        /// <summary>
        /// Starts the work found by GetReadyToProcess: each job gets a Hangfire background job
        /// running JobExecute, and its Hangfire id is stored right after enqueueing. With nothing
        /// ready it returns the succeeded result from GetReadyToProcess.
        /// </summary>
        public static FunctionResult ProcessJobs()
        {
            FunctionResult fr = new FunctionResult();
            string hangfireJobId = "";
            try
            {

                fr = GetReadyToProcess();
                if (!fr.succeed) return fr;

                List<AddressValidationJob> jobs = (List<AddressValidationJob>)fr.returnObject;
                if (jobs.Count == 0) return fr;

                foreach (AddressValidationJob job in jobs)
                {
                    // Hangfire serializes the job argument when enqueueing, so JobExecute works on
                    // a snapshot; it later reads the live status through RefreshStatus.
                    hangfireJobId = Hangfire.BackgroundJob.Enqueue(() => JobExecute(job));
                    SetHangfireJobId(job.Id, hangfireJobId);
                }

                fr.SetSucceed();
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
            }
            return fr;
        }

        //Actual job execution
        public async static Task<FunctionResult> JobExecute(AddressValidationJob job)
        {
            // Runs one job to its end. Settings, the optional DI Server session and the AvaTax
            // client are set up first, and a failure in any of them ends the job in Error. The job
            // is then marked InProcess, and pending items are resolved and written back until none
            // remain.
            FunctionResult fr = new FunctionResult();
            // The session stays null unless the SAP interface mode is DIServer, and the finally
            // block logs out only a non-null session.
            DIServer.Session disSession = null;
            try
            {
                // This first status write also refreshes LastProcessDate before the slower setup
                // calls below.
                job.SetStatusDesc("Initializing job");

                fr = await AvataxSettings.Get();
                // Each setup failure is stored on the job through SetResultError before returning,
                // so the job does not stay in Scheduled or InProcess.
                if (!fr.succeed) { job.SetResultError(fr.error); return fr; }

                dynamic res = fr.returnObject as ExpandoObject;
                // AvataxSettings.Get returns an ExpandoObject whose Settings member carries the
                // settings object.
                AvataxSettings avataxSettings = res.Settings as AvataxSettings;

                fr = Settings.SapInterfaceModeGet();
                if (!fr.succeed) { job.SetResultError(fr.error); return fr; }
                // The mode decides whether a DI Server session is opened here and which write-back
                // path is used per item.
                AppSapInterface mode = (AppSapInterface)fr.returnObject;

                if(mode == AppSapInterface.DIServer)
                {
                    job.SetStatusDesc("Getting DIServer session");

                    // One DI Server login serves the whole run; every item write-back reuses this
                    // session.
                    fr = DIServer.Auth.Login();
                    if (!fr.succeed)
                    {
                        job.SetResultError(fr.error);
                        return fr;
                    }

                    disSession = (DIServer.Session)fr.returnObject;
                }

                fr = AvataxCommon.AvataxClientGet(avataxSettings);
                if (!fr.succeed) { job.SetResultError(fr.error); return fr; }
                // The same client is passed to every address resolution of this run.
                AvaTaxClient avataxClient = (AvaTaxClient)fr.returnObject;


                // The job is marked InProcess only after settings, the SAP session and the AvaTax
                // client are ready; a failure before that ends the job in Error.
                fr = job.SetInProcess();
                // If marking InProcess fails, the failure message is stored through
                // SetResultError, which uses a separate update.
                if (!fr.succeed)
                {
                    job.SetResultError(fr.error);
                    return fr;
                }

                job.SetStatusDesc("Loading addresses");

                // Items are loaded once; the loop below works on these in-memory objects and never
                // reloads them.
                fr = ItemsGet(job.Id, "any");
                if (!fr.succeed)
                {
                    job.SetResultError(fr.error);
                    return fr;
                }

                // The loop ends only when no item in this list is Pending, so it depends on the
                // calls made per item moving item.Status away from Pending in memory.
                List<AddressValidationItem> addresses = (List<AddressValidationItem>)fr.returnObject;



                // Each outer pass first checks for a stop, then runs over the items still Pending
                // at that moment.
                while (addresses.Count(x => x.Status == AddressValidationItemModel.ValidationStatus.Pending) > 0)
                {
                    //Check first if job has been stopped
                    job.RefreshStatus();
                    // The stop check sits outside the per-item loop, so a stop takes effect only
                    // after the current pass has gone through its items. Results stored for items
                    // already processed are kept.
                    if (job.Status == AddressValidationJobModel.AddressValidationJobProcessStatus.Stopped)
                    {
                        job.SetResultStopped("Job stopped");
                        return fr;
                    }

                    // The Where query is lazy, but changing an item's Status does not modify the
                    // list, so the foreach below can change statuses while it runs.
                    IEnumerable<AddressValidationItem> pendingItems = addresses.Where(x => x.Status == AddressValidationItemModel.ValidationStatus.Pending);

                    foreach (AddressValidationItem item in pendingItems)
                    {
                        // Besides showing progress, this per-item write refreshes the heartbeat so
                        // GetReadyToProcess does not take the run for stalled.
                        job.SetStatusDesc(string.Format("Validating address {0} of BP {1}", item.AddressName, item.BPName));

                        fr = await Addresses.AvataxResolveAddress(item, avataxSettings, avataxClient);
                        // A failed resolution records the error on the item, recounts the job from
                        // stored items, and moves on without writing anything to SAP.
                        if (!fr.succeed)
                        {
                            item.SetResultError(fr.error);
                            // Null makes the recount read the items from the database, so the
                            // counters show what is stored, not this list.
                            job.UpdateItemsStats(null);
                            continue;
                        }

                        // Only items that AvaTax resolved to Succeed are written back to the
                        // business partner address; job.Params supplies the tax code and entity
                        // use code options.
                        if (item.Status == AddressValidationItemModel.ValidationStatus.Succeed)
                        {
                            switch (mode)
                            {
                                case AppSapInterface.DIServer:
                                    // The DI Server path needs the session opened during setup;
                                    // every mode other than DIServer goes to Service Layer.
                                    fr = Addresses.BpAddressUpdateDIS(disSession, avataxSettings, item, job.Params.UpdateAvataxTaxCode, job.Params.UpdateEntityUseCode, job.Params.EntityUseCode);
                                    break;
                                default:
                                    fr = await Addresses.BpAddressUpdateServiceLayer(avataxSettings, item, job.Params.UpdateAvataxTaxCode, job.Params.UpdateEntityUseCode, job.Params.EntityUseCode);
                                    break;
                            }
                            // A write-back that failed without marking the item (partner or address not found) is an error too.
                            if (!fr.succeed) { item.Status = AddressValidationItemModel.ValidationStatus.Error; item.Result = fr.error; }
                        }
                        // item.UpdateResult runs before the counters are recounted from stored
                        // items, so the recount can include this item's final status.
                        item.UpdateResult();
                        job.UpdateItemsStats(null);
                    }
                }

                // Reached once no item is Pending. The job is marked Completed even when some
                // items ended in Error; only the counters show those.
                job.SetResultCompleted();
                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                // Any exception, including one from inside the item loop, is logged and ends the
                // job in Error with its message.
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                job.SetResultError(fr.error);
                return fr;
            }
            finally
            {
                // Runs on every exit path, including the early returns. The value to return is
                // already taken, so assigning the logout result to fr does not change what the
                // caller receives.
                if (disSession != null) fr = DIServer.Auth.Logout(disSession);
            }
        }
        #endregion
    }
}
