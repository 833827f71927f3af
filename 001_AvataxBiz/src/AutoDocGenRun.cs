/*
 * Stores and manages scheduled document-generation runs in the autoDocGenRun MongoDB collection,
 * and triggers the runs that are due. The static methods Find, GetOne, Delete, Duplicate and Save
 * each fetch the typed collection through MongoCollections before querying. Add and SetLastRunDate
 * are instance methods that write the current object. Process reads every enabled schedule with
 * all fields and checks the weekday and time rules for each one. For each schedule that is due, it
 * calls DocGenRun.AddFromAutoDocGenRun and then calls SetLastRunDate to record the outcome, so the
 * next pass does not fire that schedule again. Failures come back as a failed FunctionResult and
 * are logged, not thrown.
 */
using System;
using System.Linq;
using MongoDB.Driver;
using Valrabex.Common;
using System.Collections.Generic;
using MongoDB.Bson;
using System.Threading.Tasks;
using Avatax.Biz.Models;

namespace Avatax.Biz
{
    public class AutoDocGenRun : AutoDocGenRunModel
    {

        /// <summary>
        /// Find AutoDocGenRun
        /// </summary>
        /// <param name="id">Id</param>
        /// <param name="enabled">Enabled</param>
        /// <param name="exclude">Exclude Params and Filters</param>
        public static FunctionResult Find(string id, string enabled, int skip = 0, int limit = 0, bool exclude = true)
        {
            var fr = new FunctionResult();

            try
            {
                //Connect 
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.autoDocGenRun); if (!fr.succeed) return fr;
                // The cast only works because GetCollection builds the autoDocGenRun entry as a
                // collection of AutoDocGenRun.
                var col = (IMongoCollection<AutoDocGenRun>)fr.returnObject;


                //Filter
                var filter = Builders<AutoDocGenRun>.Filter.Exists("_id", true);
                // The id is matched as a substring pattern, not as an exact value, so "run" also
                // matches "run2" and "myrun"; an empty id skips this filter.
                if (id != "") filter &= Builders<AutoDocGenRun>.Filter.Regex("_id", new BsonRegularExpression("/" + id + "/"));
                // If the text is blank or does not parse as a boolean, no Enabled filter is added
                // and both states are returned.
                if (enabled.Trim() != "") { if (Boolean.TryParse(enabled, out bool en)) filter &= Builders<AutoDocGenRun>.Filter.Eq("Enabled", en); }


                //Sort
                var sortBy = Builders<AutoDocGenRun>.Sort.Descending("CreationDate");
                // The newest schedules by CreationDate come first, and the paging below applies to
                // that order.
                var find = col.Find(filter).Sort(sortBy);



                //Paging
                if (skip > 0) find = find.Skip(skip);
                // A skip or limit of zero or less means no paging, so the default call returns
                // every match.
                if (limit > 0) find = find.Limit(limit);


                List<AutoDocGenRun> list;

                //Remove Params and Filters field(BIG)
                if (exclude)
                {
                    // Process passes exclude false because it needs Params and Filters to start a
                    // run.
                    var projection = Builders<AutoDocGenRun>.Projection.Exclude("Params").Exclude("Filters");
                    list = find.Project<AutoDocGenRun>(projection).ToList();
                }
                else list = find.ToList();


                //Return list
                fr.SetSucceed(list);
                return fr;

            }
            catch (Exception ex)
            {
                Common.Log.Error(ex);
                fr.SetFailed(ex);
                return fr;
            }

        }


        //Get One
        public static FunctionResult GetOne(string id)
        {
            var fr = new FunctionResult();

            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.autoDocGenRun); if (!fr.succeed) return fr;
                var col = (IMongoCollection<AutoDocGenRun>)fr.returnObject;

                var filter = Builders<AutoDocGenRun>.Filter.Eq(x => x.Id, id);
                // If no document has this id, doc is null and the result still reports success
                // with a null object.
                var doc = col.Find(filter).FirstOrDefault();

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


        //Add
        public FunctionResult Add(Token token)
        {
            var fr = new FunctionResult();

            try
            {
                // Ids are stored in lower case before the duplicate check, so "RUN1" is rejected
                // when "run1" already exists.
                this.Id = this.Id.ToLower();

                //Coll
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.autoDocGenRun); if (!fr.succeed) return fr;
                var col = (IMongoCollection<AutoDocGenRun>)fr.returnObject;


                //Check id
                var filter = Builders<AutoDocGenRun>.Filter.Eq("_id", this.Id);
                var find = col.Find(filter);
                long exists = find.CountDocuments();
                // The message template is looked up in the caller's language and receives the id
                // as its first placeholder.
                if (exists > 0) { fr.SetFailed(string.Format(Lang.Translate("idExists", token.lng), this.Id)); return fr; }


                // The creator is recorded from the token subject, which overrides any ByUser value
                // the caller set.
                this.ByUser = token.sub;
                // The method blocks until the insert finishes, so a failed insert reaches the
                // catch below.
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


        ///<summary>
        ///Delete Doc
        /// </summary>
        /// <returns>FunctionResult</returns>
        public static FunctionResult Delete(Token token, string id)
        {
            var fr = new FunctionResult();

            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.autoDocGenRun); if (!fr.succeed) return fr;
                var col = (IMongoCollection<AutoDocGenRun>)fr.returnObject;

                var filter = Builders<AutoDocGenRun>.Filter.Eq("Id", id);
                col.DeleteOne(filter);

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


        //Duplicate
        public static FunctionResult Duplicate(Token token, string sourceId, string newId)
        {
            var fr = new FunctionResult();

            try
            {

                //Coll
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.autoDocGenRun); if (!fr.succeed) return fr;
                var col = (IMongoCollection<AutoDocGenRun>)fr.returnObject;

                var filter = Builders<AutoDocGenRun>.Filter.Eq("Id", sourceId);

                // The copied document keeps every field of the source except the new id and a
                // fresh CreationDate.
                var doc = col.Find(filter).FirstOrDefault();
                doc.Id = newId;
                doc.CreationDate=DateTime.Now;

                col.InsertOne(doc);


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


        //Save (with Upsert)
        public static FunctionResult Save(Token token, AutoDocGenRun doc)
        {
            var fr = new FunctionResult();

            try
            {

                //Coll
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.autoDocGenRun); if (!fr.succeed) return fr;
                var col = (IMongoCollection<AutoDocGenRun>)fr.returnObject;

                // A default DateTime means the document was never stamped, so a new upsert gets
                // the current time and an existing date is kept.
                if (doc.CreationDate == DateTime.MinValue)
                    doc.CreationDate = DateTime.Now;
                doc.ByUser = token.sub;

                var filter = Builders<AutoDocGenRun>.Filter.Eq("Id", doc.Id);
                // Upsert replaces the whole stored document when the id exists, and inserts it
                // otherwise.
                col.ReplaceOne(filter, doc, new ReplaceOptions { IsUpsert = true });
                 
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



        //Process AutoDocRuns and each AutoDocGenRun item
        public async Task<FunctionResult> Process()
        {
            var fr = new FunctionResult();
            DateTime mustOccurAt = DateTime.Now;

            try
            {
                //Get autoDocGenRun items
                fr = Find("", "true", exclude: false);
                if (!fr.succeed) return fr;
                var list=fr.returnObject as List<AutoDocGenRun>;


                //Process each item
                foreach (var item in list)
                {

                    //Check is the Day
                    if (item.Frecuency == FrecuencyEnum.Weekly)
                    {
                        // A weekly schedule is skipped today unless today's weekday flag is set;
                        // other frequencies run on any day.
                        switch (DateTime.Now.DayOfWeek)
                        {
                            case DayOfWeek.Monday: if (!item.DayMon) continue; break;
                            case DayOfWeek.Tuesday: if (!item.DayTue) continue; break;
                            case DayOfWeek.Wednesday: if (!item.DayWed) continue; break;
                            case DayOfWeek.Thursday: if (!item.DayThu) continue; break;
                            case DayOfWeek.Friday: if (!item.DayFri) continue; break;
                            case DayOfWeek.Saturday: if (!item.DaySat) continue; break;
                            case DayOfWeek.Sunday: if (!item.DaySun) continue; break;
                        }
                    }


                    //Check if must occur
                    if (item.Occurs == OccursEnum.Once)
                    {
                        // A once-a-day schedule is due at today's date combined with the local
                        // time of day of RunAt, so RunAt 08:00 means today at 08:00.
                        mustOccurAt = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, item.RunAt.ToLocalTime().Hour, item.RunAt.ToLocalTime().Minute, item.RunAt.ToLocalTime().Second, DateTimeKind.Local);
                    }


                    if (item.Occurs == OccursEnum.Every)
                    {
                        // Interval schedules are due one interval after the last run; for example,
                        // LastRun 10:00 with 30 minutes gives 10:30.
                        mustOccurAt = item.LastRun.ToLocalTime();

                        switch (item.RunEveryType)
                        {
                            case RunEveryEnum.Hours: mustOccurAt = mustOccurAt.AddHours(item.RunEvery); break;
                            case RunEveryEnum.Minutes: mustOccurAt = mustOccurAt.AddMinutes(item.RunEvery); break;
                        }
                    }

                    // Both tests are needed. The run must be due, and it must not have run since
                    // that due time. Once at 08:00: checked at 09:15 with LastRun yesterday it
                    // fires, and afterwards LastRun is 09:15, so it does not fire again today.
                    if (DateTime.Now.ToLocalTime() >= mustOccurAt.ToLocalTime() && item.LastRun.ToLocalTime() < mustOccurAt.ToLocalTime())
                    {
                        Common.Log.Info("Executing automatic run " + item.Id);

                        fr = await DocGenRun.AddFromAutoDocGenRun(item);
                        // The outcome is stored in Error as either "Succeed" or the failure text,
                        // and it is persisted by the next call.
                        if (fr.succeed) item.Error = "Succeed"; else item.Error = fr.error;
                        // The schedule is stamped whether the run succeeded or failed, so a
                        // failing run is not retried until its next due time.
                        item.SetLastRunDate();
                    }

                }

                // The overall result is success even if individual runs failed; their errors are
                // kept on each schedule.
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
        /// Set LastRun Date
        /// </summary>
        public FunctionResult SetLastRunDate()
        {
            var fr = new FunctionResult();

            try
            {
                fr = MongoCollections.GetCollection(MongoCollections.dbColEnum.autoDocGenRun); if (!fr.succeed) return fr;
                var col = (IMongoCollection<AutoDocGenRun>)fr.returnObject;

                if (Occurs == OccursEnum.Every)
                {
                    switch (RunEveryType)
                    {
                        // For interval schedules RunAt is moved forward by one interval from now,
                        // for example 14:00 plus 2 hours gives 16:00.
                        case RunEveryEnum.Hours: RunAt = DateTime.Now.AddHours(RunEvery); break;
                        case RunEveryEnum.Minutes: RunAt = DateTime.Now.AddMinutes(RunEvery); break;
                    }
                }


                var filter = Builders<AutoDocGenRun>.Filter.Eq(x => x.Id, Id);
                // Only LastRun, Error and RunAt are updated, so other fields changed in memory are
                // not saved here.
                var update = Builders<AutoDocGenRun>.Update.Set(x => x.LastRun, DateTime.Now.ToLocalTime()).Set(x => x.Error, Error).Set(x => x.RunAt, RunAt);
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

    }
}
