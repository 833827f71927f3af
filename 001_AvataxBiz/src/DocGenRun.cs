/*
 * Stores document-generation runs in MongoDB: each run record is in the docGenRun collection, and
 * its documents are in docGenRunDocuments, linked by each document's DocGenRunId. Most methods get
 * their collection through MongoCollections.GetCollection and report through a FunctionResult; any
 * exception is logged and turned into a failed result instead of being thrown. A run's status
 * changes along this path: Schedule makes it Scheduled, GetReadyToProcess returns runs that are
 * due or stalled, SetJobId records the Hangfire job, SetInProcess, SetStatusDesc and
 * SetLastProcessDate track progress, and SetResultCompleted, SetResultError or SetResultStopped
 * end it. Edits go through SaveWithDocuments, which validates the run, upserts it with recomputed
 * counters and brings the stored document set in line with the given list.
 */
using Valrabex.AvataxLogic.Models.Enums;
using Valrabex.Common;
using Avatax.Biz.Models;
using Hangfire;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Avatax.Biz
{
    /// <summary>
    /// A run record with its own persistence. Static members act on runs chosen by id, and instance
    /// members update the stored record whose Id matches this object's Id.
    /// </summary>
    public class DocGenRun : DocGenRunModel
    {
        /// <summary>
        /// Lists runs newest first by CreationDate and adds only the filters whose arguments are
        /// set. An empty id, DateTime.MinValue dates and an empty or "any" status add no condition.
        /// Params and Filters are projected out, so each returned run lacks those two fields.
        /// </summary>
        public static FunctionResult Find(string id, DateTime creationFromDate, DateTime creationToDate,
                                    DateTime scheduleFromDate, DateTime scheduleToDate, string status, int skip = 0, int limit = 0)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // Here, as in the methods below, fr is replaced by the collection lookup and
                // returned at once if that lookup fails, so its failure reaches the caller
                // unchanged.
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                IMongoCollection<DocGenRun> col = (IMongoCollection<DocGenRun>)fr.returnObject;
                
                // The _id field exists on every stored document, so this starts as a match-all
                // filter that each optional condition is and-ed onto.
                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Exists("_id", true);
                // The id text is used as a regular expression pattern, so the match is by
                // substring: "abc" finds both "abc" and "xabcy".
                if (id != "") filter &= Builders<DocGenRun>.Filter.Regex("_id", new BsonRegularExpression("/" + id + "/"));
                if (creationFromDate != DateTime.MinValue) filter &= Builders<DocGenRun>.Filter.Gte("CreationDate", creationFromDate);
                // The upper bound is moved to 23:59:59 of the given day so the whole end day is
                // included; a to-date at 10:00 becomes 23:59:59 of that same day.
                if (creationToDate != DateTime.MinValue) filter &= Builders<DocGenRun>.Filter.Lte("CreationDate", new DateTime(creationToDate.Year, creationToDate.Month, creationToDate.Day, 23, 59, 59) );
                if (scheduleFromDate != DateTime.MinValue) filter &= Builders<DocGenRun>.Filter.Gte("ScheduleDate", scheduleFromDate);
                // The schedule range gets the same end-of-day widening as the creation range.
                if (scheduleToDate != DateTime.MinValue) filter &= Builders<DocGenRun>.Filter.Lte("ScheduleDate", new DateTime(scheduleToDate.Year, scheduleToDate.Month, scheduleToDate.Day, 23, 59, 59));
                
                // A null status throws at Trim, and the catch turns that into a failed result.
                if (status.Trim() != "")
                {
                    if (status.Trim().ToLower() != "any")
                    {
                        DocGenRunProcessStatus docGenStatus;
                        // A status that does not parse as a DocGenRunProcessStatus name adds no
                        // condition, so the search then returns runs of every status rather than
                        // none.
                        if (Enum.TryParse<DocGenRunProcessStatus>(status, out docGenStatus)) filter &= Builders<DocGenRun>.Filter.Eq("Status", docGenStatus );
                    }
                }

                SortDefinition<DocGenRun> sort = Builders<DocGenRun>.Sort.Descending("CreationDate");
                var fluent = col.Find(filter).Sort(sort);
                // Zero or negative skip and limit values mean no paging, so every match is
                // returned.
                if (skip > 0) fluent = fluent.Skip(skip);
                if (limit > 0) fluent = fluent.Limit(limit);

                // Excluding these two fields keeps the listed records small; use GetOne to get a
                // full run.
                var fields = Builders<DocGenRun>.Projection.Exclude("Params").Exclude("Filters");
                var lst = fluent.Project<DocGenRun>(fields).ToList();

                fr.SetSucceed(lst);
                return fr;
            }
            catch (Exception ex)
            {
                // The exception is logged and attached to the failed result; nothing is rethrown
                // to the caller.
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Loads one full run by exact Id. A missing run still gives a succeeded result whose
        /// returnObject is null.
        /// </summary>
        public static FunctionResult GetOne(string id)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                IMongoCollection<DocGenRun> col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(r => r.Id, id);
                DocGenRun run = col.Find(filter).FirstOrDefault();

                fr.SetSucceed(run);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Returns an ExpandoObject whose Run holds the run, or null for an unknown id, and whose
        /// Documents holds the list from DocumentsGet. If loading the documents fails, that failure
        /// is returned instead.
        /// </summary>
        public static FunctionResult GetOneWithDocuments(string id)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                IMongoCollection<DocGenRun> col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(r => r.Id, id);
                DocGenRun run = col.Find(filter).FirstOrDefault();

                dynamic resultDynamic = new System.Dynamic.ExpandoObject();
                resultDynamic.Run = run;

                // fr is replaced here, so after this point the run lookup survives only in
                // resultDynamic.
                fr = DocumentsGet(id);
                if (!fr.succeed) return fr;

                resultDynamic.Documents = fr.returnObject;

                fr.SetSucceed(resultDynamic);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Builds the same shape as GetOneWithDocuments, but Stats holds the per-status document
        /// counts from GetRunDocStats instead of the documents.
        /// </summary>
        public static FunctionResult GetOneWithDocumentsStats(string id)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                IMongoCollection<DocGenRun> col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(r => r.Id, id);
                DocGenRun run = col.Find(filter).FirstOrDefault();

                dynamic resultDynamic = new System.Dynamic.ExpandoObject();
                resultDynamic.Run = run;

                fr = GetRunDocStats(id);
                if (!fr.succeed) return fr;

                resultDynamic.Stats = fr.returnObject;

                fr.SetSucceed(resultDynamic);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Inserts this object as a new run and refuses when a run with the same lower-cased id
        /// already exists. The refusal text is the translated "idExists" message in the token's
        /// language, with the id filled in.
        /// </summary>
        public FunctionResult Add(Token token)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // Ids are stored lower-cased, so the duplicate check and the insert both use the
                // normalized value; "Run1" and "run1" are the same run.
                Id = Id.ToLower();

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq("_id", Id);
                long count = col.Find(filter).CountDocuments();
                if (count>0)
                {
                    fr.SetFailed(string.Format(Lang.Translate("idExists", token.lng), Id));
                    return fr;
                }

                // The creating user is taken from the token subject and overwrites whatever ByUser
                // held.
                ByUser = token.sub;
                // Wait blocks until the insert ends; an insert error comes back as an
                // AggregateException, which the catch reports.
                col.InsertOneAsync(this).Wait();

                fr.SetSucceed(this);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Deletes the listed runs and their documents only after ValidateBeforeDelete passes for
        /// every id, so one Scheduled or InProcess run blocks the whole batch.
        /// </summary>
        public static FunctionResult Delete(Token token, List<string> ids)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = ValidateBeforeDelete(ids);
                if (!fr.succeed) return fr;


                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed) return fr;
                var colDoc = (IMongoCollection<DocGenRunDoc>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.In("Id", ids);
                // Runs are removed first, then every document whose DocGenRunId is in the same id
                // list.
                col.DeleteMany(filter);

                FilterDefinition<DocGenRunDoc> filterDoc = Builders<DocGenRunDoc>.Filter.In("DocGenRunId", ids);
                colDoc.DeleteMany(filterDoc);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Checks the ids in order and stops at the first run that is InProcess or Scheduled, or at
        /// the first lookup failure. An empty list passes.
        /// </summary>
        public static FunctionResult ValidateBeforeDelete(List<string> ids)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                foreach (string id in ids)
                {
                    fr = GetOne(id);
                    if (!fr.succeed) return fr;
                    DocGenRun run = fr.returnObject as DocGenRun;
                    if (run.Status == DocGenRunProcessStatus.InProcess || run.Status==DocGenRunProcessStatus.Scheduled)
                    {
                        fr.SetFailed("Can't delete a run in status In Process or Scheduled");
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
                return fr;
            }
        }

        /// <summary>
        /// Copies a run under newId with CreationDate and ScheduleDate set to now and keeps every
        /// other field of the source, including Status and JobId. It then copies each of the
        /// source's documents and points the copies at the new run.
        /// </summary>
        public static FunctionResult Duplicate(Token token, string sourceId, string newId)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var colRun = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filterRun = Builders<DocGenRun>.Filter.Eq("Id",sourceId);
                var run = colRun.Find(filterRun).FirstOrDefault();
                // The loaded source object is reused; giving it newId makes InsertOne create a
                // second record instead of colliding with the source's _id.
                run.Id = newId;
                // The fresh creation time puts the copy first in Find's newest-first order.
                run.CreationDate = DateTime.Now;
                run.ScheduleDate = run.CreationDate;
                colRun.InsertOne(run);

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRunDoc>)fr.returnObject;

                FilterDefinition<DocGenRunDoc> filterDoc = Builders<DocGenRunDoc>.Filter.Eq("DocGenRunId", sourceId);
                // All documents of the source run are loaded into memory and changed in place
                // before insertion.
                var docs = col.Find(filterDoc).ToList();

                docs.ForEach(x =>
                {
                    x.DocGenRunId = run.Id;
                    // Each copy is passed through SetId after it is re-pointed, the same step
                    // SaveWithDocuments applies to documents whose Id is empty before inserting
                    // them.
                    x.SetId();
                });
                // InsertMany rejects an empty list, so a run without documents is copied alone.
                if (docs.Count > 0) col.InsertMany(docs);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Upserts the run by Id.
        /// </summary>
        public static FunctionResult Save(Token token, DocGenRun doc)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                // A run that was never saved has CreationDate MinValue and gets now for both
                // creation and schedule; an existing CreationDate and ScheduleDate are kept as
                // given.
                if (doc.CreationDate == DateTime.MinValue)
                {
                    doc.CreationDate = DateTime.Now;
                    doc.ScheduleDate = doc.CreationDate;
                }

                doc.ByUser = token.sub;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq("Id", doc.Id);
                // Unlike SaveWithDocuments, this writes only the run record: there is no status
                // validation, no counter recomputation and no document change.
                col.ReplaceOneAsync(filter, doc, new ReplaceOptions { IsUpsert = true }).Wait();

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Validates the run, upserts it with counters computed from the given list, then brings
        /// the stored document set in line with that list: stored documents whose Id is absent from
        /// the list are deleted, and list entries with a blank Id are inserted as new. Entries that
        /// already carry an Id are left in storage as they are.
        /// </summary>
        public static FunctionResult SaveWithDocuments(Token token, DocGenRun run, List<DocGenRunDoc> documents, bool checkStatus=true)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // Runs that are Scheduled or InProcess can be saved only when checkStatus is false.
                fr = ValidateBeforeSave(run, documents,checkStatus);
                if (!fr.succeed) return fr;

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                if (run.CreationDate == DateTime.MinValue)
                {
                    run.CreationDate = DateTime.Now;
                    run.ScheduleDate = run.CreationDate;
                }

                // The counters come from the list passed in rather than from the database, so the
                // stored totals describe the document set being saved.
                fr = run.DocumentStatsSet(documents);

                // Automatic runs pass a null token, which keeps the ByUser already set on the run.
                if (token != null)   run.ByUser = token.sub;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq("Id", run.Id);
                col.ReplaceOne(filter, run, new ReplaceOptions { IsUpsert = true });

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed) return fr;
                var colDoc = (IMongoCollection<DocGenRunDoc>)fr.returnObject;

                documents.ForEach(x =>
                {
                    // A null Id becomes an empty string so the keep filter and the Trim below
                    // treat it as a new entry without a null error.
                    if (x.Id == null) x.Id = "";
                    x.DocGenRunId = run.Id;
                    // In DocumentGeneration mode every document takes the run's target type and,
                    // for the four types listed, a readable description; any other type leaves
                    // TargetDocTypeDesc unchanged.
                    if (run.ProcessMode== ProcessModeType.DocumentGeneration)
                    {
                        x.TargetDocType = run.Params.TargetDocType;
                        switch (x.TargetDocType)
                        {
                            case SapDocType.SalesOrder:
                                x.TargetDocTypeDesc = "Sales Order";
                                break;
                            case SapDocType.Delivery:
                                x.TargetDocTypeDesc = "Delivery Note";
                                break;
                            case SapDocType.ARInvoice:
                                x.TargetDocTypeDesc = "AR Invoice";
                                break;
                            case SapDocType.ARReserveInvoice:
                                x.TargetDocTypeDesc = "AR Reserve Invoice";
                                break;
                        }

                    }
                });

                //Se borran analisando los que conserva
                FilterDefinition<DocGenRunDoc> filterDoc = Builders<DocGenRunDoc>.Filter.Eq("DocGenRunId", run.Id)
                                                & Builders<DocGenRunDoc>.Filter.Nin("Id", documents.Where(x=>x.Id!="").Select(x=>x.Id).ToList());

                // This delete must run before the inserts: the keep list was built while new
                // entries still had blank Ids, so inserting first would let this filter remove
                // them. For example, stored a, b and c with list entries a, c and one new entry
                // removes only b.
                colDoc.DeleteMany(filterDoc);

                // y se añaden los que son nuevos
                var lst = documents.Where(x => x.Id.Trim() == "").ToList();
                // Only entries whose Id is blank after trimming get SetId and are inserted.
                if (lst.Count > 0)
                {
                    lst.ForEach(x => x.SetId());
                    Common.Log.Info("ID created for new documents");

                    colDoc.InsertMany(lst);

                    Common.Log.Info("Data inserted");
                }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Groups the run's documents by Status on the server and returns one DocGenRunStatModel
        /// per status present, with its count. Statuses with no documents are absent, and an
        /// unknown run gives an empty list.
        /// </summary>
        public static FunctionResult GetRunDocStats(string runId) 
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRunDoc>)fr.returnObject;

                FilterDefinition<DocGenRunDoc> filterDoc = Builders<DocGenRunDoc>.Filter.Eq("DocGenRunId", runId);

                // Each group's Count is the number of documents in it, e.g. four Succeed documents
                // and one Error document give two entries with counts 4 and 1.
                var lst = col.Aggregate()
                       .Match(filterDoc)
                       .Group(
                           x => x.Status, 
                           g => new DocGenRunStatModel
                           {
                               Count = g.Select(x => x.Status).Count(),
                               Status = g.Key
                           })
                       .ToList();

                

                fr.SetSucceed(lst);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Recomputes the four counters on this object, from the given list or, when the list is
        /// null, from this run's stored documents, then writes only those four fields to the stored
        /// run.
        /// </summary>
        public FunctionResult UpdateDocumentStats(List<DocGenRunDoc> documents=null)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                DocumentStatsSet(documents);


                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x=>x.Id,Id);

                DocGenRun dg = col.Find(filter).FirstOrDefault();

                UpdateDefinition<DocGenRun> update = Builders<DocGenRun>.Update
                    .Set(x => x.DocTotalCount, DocTotalCount)
                    .Set(x => x.DocSucceedCount, DocSucceedCount)
                    .Set(x => x.DocErrorCount, DocErrorCount)
                    .Set(x => x.DocTaxPendingCount, DocTaxPendingCount);

                // The update sets only the counter fields, so the status and all other stored
                // fields keep the values other writers gave them.
                col.UpdateOne(filter, update);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Fills DocTotalCount and the Succeed, Error and PendingPostAvalara counts in memory only.
        /// For example, five documents with three Succeed, one Error and one of another status give
        /// 5, 3, 1 and 0; other statuses count only toward the total.
        /// </summary>
        public FunctionResult DocumentStatsSet(List<DocGenRunDoc> documents = null)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                // With no list given, this run's stored documents are used, so Id must already be
                // set.
                if (documents==null)
                {
                    fr = DocumentsGet(Id);
                    if (!fr.succeed) return fr;
                    documents = fr.returnObject as List<DocGenRunDoc>;
                }

                DocTotalCount = documents.Count();
                DocSucceedCount = documents.Count(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.Succeed);
                DocErrorCount = documents.Count(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.Error);
                DocTaxPendingCount = documents.Count(x => x.Status == DocGenRunDocModel.DocGenRunDocStatus.PendingPostAvalara);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Returns the first broken rule. With checkStatus set, a Scheduled or InProcess status
        /// fails first. In DocumentGeneration mode, base types that do not fit the target type fail
        /// next, then base drafts when the target is a draft. An empty document list fails last.
        /// </summary>
        public static FunctionResult ValidateBeforeSave(DocGenRun runObj, List<DocGenRunDoc> documents, bool checkStatus = true)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                if (checkStatus)
                {
                    if (runObj.Status == DocGenRunProcessStatus.InProcess || runObj.Status == DocGenRunProcessStatus.Scheduled)
                    {
                        fr.SetFailed("Can't change a run in status In Process or Scheduled");
                        return fr;
                    }
                }

                // Validate the base document types depending on the target document types
                if (runObj.ProcessMode == ProcessModeType.DocumentGeneration )
                {
                    switch (runObj.Params.TargetDocType)
                    {
                        case SapDocType.SalesOrder:
                            // For a Sales Order target, non-draft base Sales Orders and any base
                            // Delivery Notes or Invoices are rejected; a draft base Sales Order
                            // passes here, though the draft rule below can still reject it.
                            if (documents.Count(x=>x.BaseDocType== SapDocType.SalesOrder && x.BaseIsDraft==false )>0)
                            {
                                fr.SetFailed("To create Sales Orders you can't have base Sales Orders");
                                return fr;
                            }
                            if (documents.Count(x => x.BaseDocType == SapDocType.Delivery) > 0)
                            {
                                fr.SetFailed("To create Sales Orders you can't have base Delivery Notes");
                                return fr;
                            }
                            if (documents.Count(x => x.BaseDocType == SapDocType.ARInvoice) > 0)
                            {
                                fr.SetFailed("To create Sales Orders you can't have base Invoices");
                                return fr;
                            }

                            break;
                        case SapDocType.Delivery:
                            // For a Delivery target, non-draft base Deliveries and any base
                            // Invoices are rejected; targets without a case here, such as AR
                            // Invoice, get no base-type check.
                            if (documents.Count(x => x.BaseDocType == SapDocType.Delivery && x.BaseIsDraft == false) > 0)
                            {
                                fr.SetFailed("To create Delivery Notes you can't have base Delivery Notes");
                                return fr;
                            }
                            if (documents.Count(x => x.BaseDocType == SapDocType.ARInvoice) > 0)
                            {
                                fr.SetFailed("To create Delivery Notes you can't have base Invoices");
                                return fr;
                            }
                            break;
                    }

                    // If target draft then no other draft can be creted from a draft
                    if (runObj.Params.Draft)
                    {
                        // When the target is a draft, any draft base document fails, whatever its
                        // type.
                        if (documents.Count(x => x.BaseIsDraft) > 0)
                        {
                            fr.SetFailed("Cannot create new Drafts from base Drafts. Uncheck the target draft option, or remove the base draft documents");
                            return fr;
                        }
                    }


                }

                // The type and draft rules above cannot fail on an empty list, so an empty list
                // that passes the status check always ends here.
                if (documents.Count < 1)
                {
                    fr.SetFailed("No documents to process found");
                    return fr;
                }

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Moves a run to Scheduled at item.ScheduleDate only if its stored status is Pending,
        /// Completed, Error or Stopped, and clears JobId and Error. A run that is already Scheduled
        /// or InProcess, or an unknown id, matches nothing and gives "Failed to schedule".
        /// </summary>
        public static FunctionResult Schedule(Token token, DocGenRun item)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                // The allowed statuses are part of the update filter, so the status check and the
                // change happen in one single-document update rather than a read followed by a
                // write.
                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x => x.Id, item.Id)
                                                    & (Builders<DocGenRun>.Filter.Eq("Status", DocGenRunProcessStatus.Pending.ToString())
                                                    | Builders<DocGenRun>.Filter.Eq("Status", DocGenRunProcessStatus.Completed.ToString())
                                                    | Builders<DocGenRun>.Filter.Eq("Status", DocGenRunProcessStatus.Error.ToString())
                                                    | Builders<DocGenRun>.Filter.Eq("Status", DocGenRunProcessStatus.Stopped.ToString()));

                UpdateDefinition<DocGenRun> update = Builders<DocGenRun>.Update
                    .Set(x => x.JobId, "")
                    .Set("Status", DocGenRunProcessStatus.Scheduled.ToString())
                    .Set("Error", "")
                    .Set("StatusDesc", "Scheduled to start")
                    .Set("ScheduleDate", item.ScheduleDate);

                var updResult = col.UpdateOne(filter, update);

                if (updResult == null || updResult.MatchedCount < 1)
                {
                    fr.SetFailed("Failed to schedule");
                    return fr;
                }

                // The counters are recomputed from the stored documents, because item carries no
                // document list.
                item.UpdateDocumentStats();


                fr.SetSucceed();
                // The caller receives the reloaded run together with its per-status document
                // counts.
                return GetOneWithDocumentsStats(item.Id);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Cancels a run. Any recorded Hangfire job is deleted, then an InProcess run becomes
        /// Stopped and a Scheduled run goes back to Pending, both with JobId cleared. Runs in other
        /// statuses stay as they are, and the call still succeeds.
        /// </summary>
        public static FunctionResult Stop(Token token, string id)
        {
            FunctionResult fr = new FunctionResult();
            try {
                fr = GetOne(id);
                if (!fr.succeed) return fr;
                DocGenRun run = fr.returnObject as DocGenRun;

                // The job is deleted before the status changes, using the JobId read by GetOne; a
                // null or blank JobId skips Hangfire.
                if (run.JobId != null && run.JobId.Trim() != "") Hangfire.BackgroundJob.Delete(run.JobId);

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;


                if (run.Status == DocGenRunProcessStatus.InProcess)
                {
                    // The update also requires the status read earlier, so if the run changed
                    // status in the meantime the update matches nothing and has no effect.
                    FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x => x.Id, id)
                                                    & Builders<DocGenRun>.Filter.Eq("Status", DocGenRunProcessStatus.InProcess.ToString());


                    UpdateDefinition<DocGenRun> update = Builders<DocGenRun>.Update
                        .Set(x => x.JobId, "")
                        .Set("Status", DocGenRunProcessStatus.Stopped.ToString())
                        .Set("StatusDesc", "Process stopped");

                    col.UpdateOne(filter, update);
                }

                if (run.Status == DocGenRunProcessStatus.Scheduled)
                {
                    FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x => x.Id, id)
                                                    & Builders<DocGenRun>.Filter.Eq("Status", DocGenRunProcessStatus.Scheduled.ToString());


                    UpdateDefinition<DocGenRun> update = Builders<DocGenRun>.Update
                        .Set(x => x.JobId, "")
                        .Set("Status", DocGenRunProcessStatus.Pending.ToString())
                        .Set("StatusDesc", "Pending"); 

                    col.UpdateOne(filter, update);
                }


                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Returns all documents of a run, or only those with the named status; "any" in any letter
        /// case means no status filter.
        /// </summary>
        public static FunctionResult DocumentsGet(string runId, string status = "any")
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed) return fr;
                IMongoCollection<DocGenRunDoc> col = (IMongoCollection<DocGenRunDoc>)fr.returnObject;

                FilterDefinition<DocGenRunDoc> filter = Builders<DocGenRunDoc>.Filter.Eq("DocGenRunId", runId);

                // Enum.Parse throws on an unknown name, so a bad status gives a failed result
                // instead of an unfiltered list; a null status fails the same way at Trim.
                if (status.Trim().ToLower() != "any") filter &= Builders<DocGenRunDoc>.Filter.Eq("Status", (DocGenRunDocModel.DocGenRunDocStatus)Enum.Parse(typeof(DocGenRunDocModel.DocGenRunDocStatus),status));



                List<DocGenRunDoc> docs = col.Find(filter).ToList();

                fr.SetSucceed(docs);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Looks up one document by its own Id, whatever its run; no match returns success with a
        /// null object.
        /// </summary>
        public static FunctionResult DocumentGetOne(string docId)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRunDocuments);
                if (!fr.succeed) return fr;
                IMongoCollection<DocGenRunDoc> col = (IMongoCollection<DocGenRunDoc>)fr.returnObject;

                FilterDefinition<DocGenRunDoc> filter = Builders<DocGenRunDoc>.Filter.Eq("Id", docId);

                DocGenRunDoc doc = col.Find(filter).FirstOrDefault();

                fr.SetSucceed(doc);
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }

        }

        /// <summary>
        /// Collects the runs a worker should handle. These are Scheduled runs due now with no job
        /// yet, plus InProcess runs that have a job but a LastProcessDate more than five minutes
        /// old, which are treated as stalled.
        /// </summary>
        public static FunctionResult GetReadyToProcess()
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                List<DocGenRun> lst = new List<DocGenRun>();

                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Lte(x => x.ScheduleDate, DateTime.Now.ToLocalTime())
                                                   & Builders<DocGenRun>.Filter.Eq("Status", DocGenRunProcessStatus.Scheduled.ToString())
                                                   & Builders<DocGenRun>.Filter.Eq(x => x.JobId, "");

                var lstPendingToStart = col.Find(filter).ToList();
                lst.AddRange(lstPendingToStart);

                // Five minutes is the stall window: at 10:00, a run last updated at 09:54 is
                // picked up and one updated at 09:56 is not. SetStatusDesc, SetLastProcessDate and
                // the result setters all refresh LastProcessDate.
                DateTime lastProcessDateTimeLimit = DateTime.Now.AddMinutes(-5);

                filter = Builders<DocGenRun>.Filter.Lte(x => x.ScheduleDate, DateTime.Now.ToLocalTime())
                                                    & Builders<DocGenRun>.Filter.Eq("Status", DocGenRunProcessStatus.InProcess.ToString())
                                                    & Builders<DocGenRun>.Filter.Ne(x => x.JobId, "")
                                                    & Builders<DocGenRun>.Filter.Lt(x => x.LastProcessDate, lastProcessDateTimeLimit);

                var lstPendingToResume = col.Find(filter).ToList();

                // Each stalled run's previous Hangfire job is deleted before the run is returned;
                // the stored JobId stays as it was until SetJobId replaces it, which the InProcess
                // status allows.
                foreach (DocGenRun r in lstPendingToResume) Hangfire.BackgroundJob.Delete(r.JobId);

                lst.AddRange(lstPendingToResume);

                fr.SetSucceed(lst);
                return fr;

            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Records the Hangfire job id for a run. It is allowed only while the run is Scheduled,
        /// InProcess (a stalled run enqueued again) or Stopped, so a job is never attached to a run
        /// that has finished.
        /// </summary>
        public static FunctionResult SetJobId(string id, string jobId)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var colJob = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x => x.Id, id);
                DocGenRun run = colJob.Find(filter).FirstOrDefault();

                // The status read here decides whether the job id may be written; Completed, Error
                // and Pending runs are refused.
                if (run.Status != DocGenRunProcessStatus.Scheduled && run.Status != DocGenRunProcessStatus.InProcess && run.Status != DocGenRunProcessStatus.Stopped)
                {
                    fr.SetFailed("Run is not in status Scheduled, In Process or Stopped");
                    return fr;
                }

                UpdateDefinition<DocGenRun> update = Builders<DocGenRun>.Update.Set(x => x.JobId, jobId);
                UpdateResult updResult = colJob.UpdateOne(filter, update);

                if (updResult == null)
                {
                    fr.SetFailed("Failed to set job id");
                    return fr;
                }

                fr.SetSucceed();
                return fr;

            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }

        }
        /// <summary>
        /// Marks the stored run InProcess and sets RunStartDate and LastProcessDate to the current
        /// local time, which starts the stall window that GetReadyToProcess measures. The update
        /// has no status condition, so it overwrites whatever status is stored.
        /// </summary>
        public FunctionResult SetInProcess()
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x => x.Id, Id);
                DocGenRun run = col.Find(filter).FirstOrDefault();

                UpdateDefinition<DocGenRun> update = Builders<DocGenRun>.Update
                                                                        .Set(x => x.LastProcessDate, DateTime.Now.ToLocalTime())
                                                                        .Set("Status", DocGenRunProcessStatus.InProcess.ToString())
                                                                        .Set("RunStartDate", DateTime.Now.ToLocalTime());


                col.UpdateOne(filter, update);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Updates the progress text and refreshes LastProcessDate, so each call also resets the
        /// run's five-minute stall window.
        /// </summary>
        public FunctionResult SetStatusDesc(string str)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x => x.Id, Id);
                DocGenRun run = col.Find(filter).FirstOrDefault();

                UpdateDefinition<DocGenRun> update = Builders<DocGenRun>.Update
                                                                        .Set("StatusDesc", str)
                                                                        .Set(x=>x.LastProcessDate, DateTime.Now.ToLocalTime());

                col.UpdateOne(filter, update);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Ends the run as Error with an end time, the given message in Error and the fixed
        /// StatusDesc "Error". Clearing JobId means a later Stop skips Hangfire, and Schedule
        /// accepts the run again.
        /// </summary>
        public FunctionResult SetResultError(string error)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x => x.Id, Id);
                DocGenRun run = col.Find(filter).FirstOrDefault();

                UpdateDefinition<DocGenRun> update = Builders<DocGenRun>.Update
                                                                        .Set(x => x.LastProcessDate, DateTime.Now.ToLocalTime())
                                                                        .Set(x=>x.RunEndDate, DateTime.Now.ToLocalTime())
                                                                        .Set("Status", DocGenRunProcessStatus.Error.ToString())
                                                                        .Set("JobId", "")
                                                                        .Set("StatusDesc","Error")
                                                                        .Set("Error", error);

                col.UpdateOne(filter, update);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Ends the run as Stopped, stores msg in the Error field and clears JobId; Schedule
        /// accepts a Stopped run again.
        /// </summary>
        public FunctionResult SetResultStopped(string msg)
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x => x.Id, Id);
                DocGenRun run = col.Find(filter).FirstOrDefault();

                UpdateDefinition<DocGenRun> update = Builders<DocGenRun>.Update
                                                                        .Set(x => x.LastProcessDate, DateTime.Now.ToLocalTime())
                                                                        .Set(x => x.RunEndDate, DateTime.Now.ToLocalTime())
                                                                        .Set("Status", DocGenRunProcessStatus.Stopped.ToString())
                                                                        .Set("StatusDesc", "Process stopped")
                                                                        .Set("JobId", "")
                                                                        .Set("Error", msg);
                col.UpdateOne(filter, update);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Ends the run as Completed and empties Error, so no message from an earlier failed
        /// attempt remains on the record.
        /// </summary>
        public FunctionResult SetResultCompleted()
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x => x.Id, Id);
                DocGenRun run = col.Find(filter).FirstOrDefault();

                UpdateDefinition<DocGenRun> update = Builders<DocGenRun>.Update
                                                                        .Set(x => x.LastProcessDate, DateTime.Now.ToLocalTime())
                                                                        .Set(x => x.RunEndDate, DateTime.Now.ToLocalTime())
                                                                        .Set("Status", DocGenRunProcessStatus.Completed.ToString())
                                                                        .Set("JobId", "")
                                                                        .Set("StatusDesc", "Process completed")
                                                                        .Set("Error", "");
                col.UpdateOne(filter, update);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }
        /// <summary>
        /// Acts as a heartbeat: only LastProcessDate changes, which keeps a long run out of
        /// GetReadyToProcess's stalled set for another five minutes.
        /// </summary>
        public FunctionResult SetLastProcessDate()
        {
            FunctionResult fr = new FunctionResult();
            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return fr;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x => x.Id, Id);

                UpdateDefinition<DocGenRun> update = Builders<DocGenRun>.Update
                                                                         .Set(x => x.LastProcessDate, DateTime.Now.ToLocalTime());
                col.UpdateOne(filter, update);

                fr.SetSucceed();
                return fr;
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }

        /// <summary>
        /// Copies the stored Status onto this object and changes nothing else. Errors, including an
        /// unknown id, are logged and leave Status as it was.
        /// </summary>
        public void RefreshStatus()
        {
            try
            {

                FunctionResult fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.docGenRun);
                if (!fr.succeed) return;
                var col = (IMongoCollection<DocGenRun>)fr.returnObject;

                FilterDefinition<DocGenRun> filter = Builders<DocGenRun>.Filter.Eq(x => x.Id, Id);
                DocGenRun run = col.Find(filter).FirstOrDefault();

                Status = run.Status;
                return;

            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                return;
            }
        }

        /// <summary>
        /// Creates a run due now from an automatic-run definition, finds its documents with the
        /// definition's filters and saves both through SaveWithDocuments. The status check is
        /// turned off there because the new run is already Scheduled and would otherwise be
        /// refused.
        /// </summary>
        public static async Task<FunctionResult> AddFromAutoDocGenRun(AutoDocGenRun autoDocGenRun)
        {
            FunctionResult fr = new FunctionResult();
            List<DocGenRunDoc> docs = new List<DocGenRunDoc>();
            try
            {
                DocGenRun run = new DocGenRun();
                // The id is the source id plus a local timestamp, e.g. "nightly" at 14:05:09 on 3
                // Mar 2024 gives "nightly240303140509".
                run.Id = $"{autoDocGenRun.Id}{DateTime.Now.ToLocalTime().ToString("yyMMddHHmmss")}";
                run.Params = autoDocGenRun.Params;
                run.CreationDate = DateTime.Now;
                run.ScheduleDate = DateTime.Now;
                // Starting as Scheduled with an empty JobId matches the state Schedule leaves a
                // run in.
                run.Status = DocGenRunProcessStatus.Scheduled;
                run.Filters = autoDocGenRun.Filters;
                run.JobId = "";
                run.ByUser = autoDocGenRun.ByUser;

                fr = await Documents.DocumentsFind(autoDocGenRun.Filters);
                // A failed search leaves docs empty; the run then fails ValidateBeforeSave's
                // empty-list rule and is not saved.
                if (fr.succeed) docs = fr.returnObject as List<DocGenRunDoc>;
                if (docs.Count == 0) Common.Log.Info($"Automatic run {autoDocGenRun.Id} query contains no documents");
                // Only the document search is awaited; the save itself runs synchronously, and its
                // result is returned as is.
                return SaveWithDocuments(null, run, docs, false);
            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }
        }


    }
}
