/*
 * Keeps attendance punches in a local JSON file and prevents duplicates. A duplicate is any pair
 * of entries with the same EnrollNumber and the exact same Time. SaveLogs merges new punches into
 * what GetLogs reads. GetLogs itself drops duplicates already in the file and rewrites the file
 * when it finds any. Each call reads the file again, and no state is held between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZkSyncAgent.Models;

namespace ZkSyncAgent.Services
{
    public class StorageService
    {
        public void SaveLogs(List<AttendanceLog> newLogs)
        {
            try
            {
                // GetLogs returns an already deduplicated list, so the key set below starts with
                // no collisions. A file it can't read throws here, and is kept rather than
                // overwritten with the new punches alone.
                var existingLogs = GetLogs(throwOnReadError: true);
                 // Create a set of existing keys for fast lookup (EnrollNumber + Time)
                var existingKeys = new HashSet<string>(existingLogs.Select(l => $"{l.EnrollNumber}-{l.Time.Ticks}"));

                var addedCount = 0;
                foreach (var log in newLogs)
                {
                    // Check for duplicate (Same user AND exact same time)
                    var key = $"{log.EnrollNumber}-{log.Time.Ticks}";
                    if (!existingKeys.Contains(key))
                    {
                        existingLogs.Add(log);
                        // The new key is added at once, so two identical punches in the same batch
                        // store only one entry.
                        existingKeys.Add(key); // Prevent dupes within the batch itself
                        addedCount++;
                    }
                }

                // When every punch was already stored, the file is not rewritten at all.
                if (addedCount > 0)
                {
                    var json = JsonSerializer.Serialize(existingLogs, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(_filePath, json);
                    Console.WriteLine($"Saved {addedCount} new unique logs.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving logs: {ex.Message}");
            }
        }

        public void ClearLogs()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    // Deleting the file is enough to clear the store, because GetLogs treats a
                    // missing file as an empty list.
                    File.Delete(_filePath);
                }
            }
            catch (Exception ex)
            {
                 Console.WriteLine($"Error clearing logs: {ex.Message}");
            }
        }

        public List<AttendanceLog> GetLogs(bool throwOnReadError = false)
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var json = File.ReadAllText(_filePath);
                    var logs = JsonSerializer.Deserialize<List<AttendanceLog>>(json) ?? new List<AttendanceLog>();
                    
                    // Auto-Deduplicate and Save if cleaned
                    var uniqueLogs = logs.GroupBy(l => new { l.EnrollNumber, l.Time })
                                         .Select(g => g.First())
                                         .ToList();
                    
                    if (uniqueLogs.Count < logs.Count)
                    {
                        // The deduplicated list is written back right away, so later reads do not
                        // repeat the cleanup.
                        SaveLogsDirectly(uniqueLogs);
                        Console.WriteLine($"Auto-cleaned {logs.Count - uniqueLogs.Count} duplicate logs.");
                    }
                    
                    return uniqueLogs;
                }
            }
            catch (Exception ex)
            {
                if (throwOnReadError) throw;
                Console.WriteLine($"Error reading logs: {ex.Message}");
            }
            // A missing file gives an empty list; so do bad JSON and a read error, unless the
            // caller asked for them to throw.
            return new List<AttendanceLog>();
        }

        private void SaveLogsDirectly(List<AttendanceLog> logs)
        {
             try
            {
                var json = JsonSerializer.Serialize(logs, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_filePath, json);
            }
            catch (Exception ex) 
            { 
                Console.WriteLine($"Error saving cleaned logs: {ex.Message}");
            }
        }
        /// <summary>
        /// This relative path resolves against the working directory, like appsettings.json does.
        /// </summary>
        private readonly string _filePath = "attendance_logs.json";
    }
}
