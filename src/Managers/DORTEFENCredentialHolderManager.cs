/*
 * Keeps an in-memory cache of credential holders built from the users that _system.ASCClient
 * returns, and answers id lookups, name searches and card, code or mobile key lookups from it.
 * Start loads the users once on a pool thread, then reloads them every five minutes. Each load
 * runs UpdateUsers under the write lock, which compares the new list with _activeUsers and fires
 * change and invalidation events. Readers wait on the read lock while a load runs, including its
 * avatar downloads. Stop halts the timer and empties both collections.
 */
using DORTEFEN.Common;
using DORTEFEN.Entitites;
using DORTEFEN.Plugin;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Timers;
using VideoOS.Platform.AccessControl.Plugin;
using Timer = System.Timers.Timer;

namespace DORTEFEN.Managers
{
    public class DORTEFENCredentialHolderManager : ACCredentialHolderManager
    {
        static readonly ILogger logger = Logger.GetLogger<DORTEFENCredentialHolderManager>();

        public override bool CredentialHolderImageOverrideEnabled => true;
        public override bool CredentialHolderSearchSupported => true;

        /// <summary>
        /// Guards both _credentialCache and _activeUsers.
        /// </summary>
        readonly ReaderWriterLockSlim _credentialCacheLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Keyed by the user's Guid string, which is also the holder Id.
        /// </summary>
        readonly Dictionary<string, ACCredentialHolder> _credentialCache = new Dictionary<string, ACCredentialHolder>();
        /// <summary>
        /// The last user list UpdateUsers accepted, used to detect changes and removals and
        /// searched by QueryUserId.
        /// </summary>
        List<User> _activeUsers = new List<User>();

        ISystem _system;
        Timer _refreshTimer;

        internal DORTEFENCredentialHolderManager(ISystem system)
        {
            _system = system;
        }

        public override ACCredentialHolder GetCredentialHolder(string credentialHolderId)
        {
            logger.Trace($"GetCredentialHolder (holder id: {credentialHolderId})");

            _credentialCacheLock.EnterReadLock();
            try
            {
                // Unknown ids leave credentialHolder null, so null is returned.
                _credentialCache.TryGetValue(credentialHolderId, out ACCredentialHolder credentialHolder);

                return credentialHolder;
            }
            finally
            {
                _credentialCacheLock.ExitReadLock();
            }
        }

        public override ACCredentialHolderSearchResults SearchCredentialHolders(string searchString, int searchLimit)
        {
            logger.Trace($"SearchCredentialHolders (search: {searchString}, limit: {searchLimit})");

            _credentialCacheLock.EnterReadLock();
            try
            {
                // Tokens are split on commas and spaces and upper-cased, so matching ignores case
                // and token order: "smith, ann" matches a holder named Anna Smithson. A blank
                // search gives no tokens, and All over no tokens is true, so every holder matches
                // up to the limit.
                var searchStrings = searchString.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.ToUpperInvariant()).ToArray();

                // One holder beyond the limit is taken only to learn whether more exist: with
                // searchLimit 10, finding 11 means 10 are returned and the more-results flag is
                // set.
                var resultList = _credentialCache.Values.Where(user => searchStrings.All(s => user.Name.ToUpperInvariant().Contains(s))).Take(searchLimit + 1).Select(ch => new ACCredentialHolderSearchResult(ch.Id, ch.Name, ch.CredentialHolderRoles)).ToList();

                var moreResultsAvailable = resultList.Count == searchLimit + 1;
                if (moreResultsAvailable)
                {
                    resultList.RemoveAt(resultList.Count - 1);
                }

                return new ACCredentialHolderSearchResults(resultList.ToArray(), moreResultsAvailable);
            }
            finally
            {
                _credentialCacheLock.ExitReadLock();
            }
        }

        internal void Start()
        {
            logger.TraceCall();
            // The first load runs on a pool thread so Start returns at once; the cache stays empty
            // until that load ends.
            ThreadPool.QueueUserWorkItem(FetchUsers);

            // 300000 ms is five minutes; System.Timers.Timer raises Elapsed on a pool thread and
            // repeats by default.
            _refreshTimer = new Timer(300000);
            _refreshTimer.Elapsed += _refreshTimer_Elapsed;
            _refreshTimer.Start();
        }

        void _refreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            FetchUsers(null);
        }

        void FetchUsers(object state)
        {
            logger.TraceCall();

            _credentialCacheLock.EnterWriteLock();
            try
            {
                // The fetch, the comparison and any avatar downloads all run inside the write
                // lock; an exception is logged, and whatever part of the update was already
                // applied stays in place.
                var users = _system.ASCClient.GetUsers();
                UpdateUsers(users);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally
            {
                _credentialCacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Matches users by Id. A known user is rebuilt only when Equals reports a difference, even
        /// if it no longer has a Company; an unknown user is added only if it has one. Additions
        /// fire no event, and all changes fire a single CredentialHoldersChanged. Ids absent from
        /// the new list are removed and invalidated. The method takes no lock itself; FetchUsers
        /// holds the write lock around it.
        /// </summary>
        internal void UpdateUsers(IEnumerable<User> users)
        {
            logger.TraceCall();

            var updateList = new List<ACCredentialHolder>();
            var removeList = new List<User>();

            foreach (var newUser in users)
            {
                var oldUser = _activeUsers.FirstOrDefault(x => x.Id == newUser.Id);
                if (oldUser != null)
                {
                    // A changed user replaces the old entry in _activeUsers and its holder in the
                    // cache, and fires a change event with the new holder.
                    if (!oldUser.Equals(newUser))
                    {
                        var holder = CreateHolder(newUser);
                        _activeUsers[_activeUsers.IndexOf(oldUser)] = newUser;
                        _credentialCache[holder.Id] = holder;
                        updateList.Add(holder);
                    }
                }
                else if (newUser.Company != null)
                {
                    var holder = CreateHolder(newUser);
                    _activeUsers.Add(newUser);
                    _credentialCache.Add(holder.Id, holder);
                }
            }

            if (updateList.Count > 0)
            {
                FireCredentialHoldersChanged(updateList);
            }

            // Removals are collected first because _activeUsers cannot change while it is being
            // enumerated.
            foreach (var user in _activeUsers)
            {
                if (!users.Any(x => x.Id == user.Id))
                    removeList.Add(user);
            }

            removeList.ForEach(user =>
            {
                _activeUsers.Remove(user);
                // The Guid string matches the cache key that CreateHolder set from the holder Id.
                _credentialCache.Remove(user.Id.ToString());
            });

            if (removeList.Count > 0)
            {
                FireCredentialHoldersInvalidated(removeList.Select(x => x.Id.ToString()));
            }
        }

        private ACCredentialHolder CreateHolder(User user)
        {
            // Missing values show as "N/A", and lists are joined with ", ", so a user with cards
            // A1 and B2 shows "A1, B2".
            var properties = new List<ACProperty>{
                new ACProperty(CredentialHolderProperty.CompanyId, user.Company != null ? user.Company.Name : "N/A"),
                new ACProperty(CredentialHolderProperty.PhoneNumberId, user.PhoneNumbers.Count > 0 ? string.Join(", ",user.PhoneNumbers.Select(x => x.Number)) : "N/A"),
                new ACProperty(CredentialHolderProperty.EmailId, !string.IsNullOrEmpty(user.Email) ? user.Email : "N/A"),
                new ACProperty(CredentialHolderProperty.CardId, user.Cards.Count > 0 ? string.Join(", ", user.Cards.Select(x => x.Identification)) : "N/A"),
                new ACProperty(CredentialHolderProperty.CodeId, user.Codes.Count > 0 ? string.Join(", ", user.Codes.Select(x => x.SwitchCode)) : "N/A"),
                new ACProperty(CredentialHolderProperty.GroupId, user.Groups.Count > 0 ? string.Join(", ", user.Groups.Select(x => x.Name)) : "N/A"),
                new ACProperty(CredentialHolderProperty.ZoneId, user.Zones.Count > 0 ? string.Join(", ", user.Zones.Select(x => x.Name)) : "N/A")};

            // A null or empty plate list adds no license plate property.
            if (user.LicensePlates?.Count > 0)
                properties.Add(new ACProperty(CredentialHolderProperty.LicensePlateId, string.Join(", ", user.LicensePlates)));

            Image avatar = null;
            if (!string.IsNullOrEmpty(user.AvatarUrl))
                avatar = _system.ASCClient.GetUsersAvatar(user.AvatarUrl, user.Id);

            string role = null;
            // A null Right counts as non-admin, giving the role "User".
            if (user.Right != null && user.Right.IsAdmin)
            {
                role = "Admin";
            }
            else
            {
                role = "User";
            }

            return new ACCredentialHolder(user.Id.ToString(), user.Name, new string[] { role }, avatar, properties);
        }

        internal void Stop()
        {
            logger.TraceCall();

            // This stops the timer; a refresh already running ends before the users and the cache
            // are cleared under the write lock.
            _refreshTimer.Stop();
            _credentialCacheLock.EnterWriteLock();
            try
            {
                _activeUsers.Clear();
                _credentialCache.Clear();
            }
            finally
            {
                _credentialCacheLock.ExitWriteLock();
            }
        }

        public List<ACCredentialHolder> GetHolders()
        {
            logger.TraceCall();

            _credentialCacheLock.EnterReadLock();
            try
            {
                // A new list is built under the read lock, so callers can enumerate it after the
                // lock is released.
                return _credentialCache.Values.ToList();
            }
            finally
            {
                _credentialCacheLock.ExitReadLock();
            }
        }

        #region Private methods

        private void LogException(Exception ex)
        {
            MilestoneLogger.LogException(nameof(DORTEFENCredentialHolderManager), ex);
        }

        private void LogInfo(string message)
        {
            MilestoneLogger.LogInfo(nameof(DORTEFENCredentialHolderManager), message);
        }

        private void LogError(string message)
        {
            MilestoneLogger.LogError(nameof(DORTEFENCredentialHolderManager), message);
        }

        #endregion

        /// <summary>
        /// Searches _activeUsers rather than the cache and returns the first match's id. No match
        /// yields an empty Guid, which is mapped to null.
        /// </summary>
        private string QueryUserId(Func<User, bool> predicate)
        {
            // Make sure only to hold the lock for as little time as possible
            Guid result;

            _credentialCacheLock.EnterReadLock();
            try
            {
                result = _activeUsers
                    .Where(predicate)
                    .Select(x => x.Id)
                    .FirstOrDefault();
            }
            finally
            {
                _credentialCacheLock.ExitReadLock();
            }

            return result == default(Guid) ? null : result.ToString();
        }

        internal string GetCredentialHolderByCode(string code)
        {
            // Exact, case-sensitive comparison; the first matching user wins.
            return QueryUserId(x => x.Codes.Any(y => y.SwitchCode == code));
        }

        internal string GetCredentialHolderByCard(string card)
        {
            return QueryUserId(x => x.Cards.Any(y => y.Identification == card));
        }

        internal string GetCredentialHolderByMobileKey(string authId)
        {
            return QueryUserId(x => x.MobileKey == authId);
        }
    }
}
