using System;
using System.IO;
using System.Collections;
using Synopsis.Globals;

namespace Synopsis.IndexerCore {
    //does caching of disk resident data for the hash file like any OS cache manager would do
    public class BlockCache {
        private const int blockSizeHD = 4096;
        private int cacheCapacity = 0;
        private byte[] cache;
        private int firstFree, firstOccupied;
        private Hashtable blockPositions;
        private int[] slots;
        private bool[] blockChanged;
        /// <summary>
        /// Counts blocks written through this cache, which may exceed the file length, so a new
        /// block is not handed out twice.
        /// </summary>
        private int numBlocksAllocated; //need this information as a block can be allocated, but not physically written to the disk yet - in case this happened, don't allocate the block twice!
        private bool directMode = true;
        private FileStream hashFile;
        
        public BlockCache(FileStream baseStream) {
            this.hashFile = baseStream;
            // Block count is taken from the file length; a trailing partial block is not counted.
            this.numBlocksAllocated = (int)(hashFile.Length / BlockCache.blockSizeHD);
        }

        public int blocksAllocated() {
            return this.numBlocksAllocated;
        }

        public void close() {
            this.flush();
            if (this.hashFile != null) {
                this.hashFile.Close();
            }
            this.hashFile = null;
            this.cache = null;
            this.blockPositions = null;
            this.slots = null;
            this.blockChanged = null;
        }

        //flush all blocks that are still in the cache!
        public void flush() {
            //commit blocks to HD that have been modified in case of not using direct mode
            if (this.directMode) {//already performed write-through to disk!
            } else {
                int curSlot = this.firstOccupied;
                // Slots from firstOccupied up to firstFree, wrapping around, hold cached blocks;
                // changed ones are written out.
                while (curSlot != this.firstFree) {
                    this.commitSlotToDisk(curSlot);
                    curSlot++;
                    if (curSlot == this.cacheCapacity) {
                        curSlot = 0;
                    }
                }
            }
            try {
                if (this.hashFile != null) {
                    this.hashFile.Flush();
                }
            } catch (Exception e) {
                Logging.errMsg("could not flush", e);
            }            
        }

        public void writeBlock(byte[] block, int blocknum) {
            if (this.directMode) {
                // Writing the block one past the end grows the allocated count; blocks further out
                // do not change it.
                if (blocknum == this.numBlocksAllocated) {
                    this.numBlocksAllocated++;
                }
                this.hashFile.Seek((long)blocknum * BlockCache.blockSizeHD, SeekOrigin.Begin);
                this.hashFile.Write(block, 0, BlockCache.blockSizeHD);
            } else {
                //keep counter up to date if new block is written
                if (blocknum == this.numBlocksAllocated) {
                    this.numBlocksAllocated++;
                }
                if (this.blockPositions.ContainsKey(blocknum)) {
                    int cachedPos = (int)this.blockPositions[blocknum];
                    int copyFrom = cachedPos * BlockCache.blockSizeHD;
                    for (int i = 0; i < BlockCache.blockSizeHD; i++) {
                        this.cache[copyFrom + i] = block[i];
                    }
                    this.blockChanged[cachedPos] = true;
                } else {
                    int slot = this.firstFree;
                    int copyToPos = slot * BlockCache.blockSizeHD;
                    for (int i = 0; i < BlockCache.blockSizeHD; i++) {
                        this.cache[copyToPos + i] = block[i];
                    }
                    this.slots[this.firstFree] = blocknum;
                    this.blockChanged[this.firstFree] = true;
                    this.blockPositions.Add(blocknum, this.firstFree);
                    this.firstFree++;
                    if (this.firstFree == this.cacheCapacity) {
                        this.firstFree = 0; //rotate to memory at first position again
                    }
                    // The slot just taken may now equal firstOccupied, so the oldest block is
                    // evicted before the next insert.
                    this.freeOne();
                }
            }
        }

        //commits the given block in the cache to disk - used for writing and also for flushing the cache
        private void commitSlotToDisk(int slot) {
            if (this.blockChanged[slot]) {
                int blockIdx = this.slots[slot];
                int blocksAllocated = (int)(this.hashFile.Length / BlockCache.blockSizeHD);
                //check if block has been allocated - if not allocate it
                if (blockIdx > blocksAllocated) {
                    this.hashFile.Seek(this.hashFile.Length, SeekOrigin.Begin);
                    //allocate one block after the other...
                    for (int i = 0; i < blockIdx - blocksAllocated + 1; i++) {
                        this.hashFile.Write(this.cache, slot * BlockCache.blockSizeHD, BlockCache.blockSizeHD);
                    }
                } else {//write block
                    this.hashFile.Seek((long)blockIdx * BlockCache.blockSizeHD, SeekOrigin.Begin);
                    this.hashFile.Write(this.cache, slot * BlockCache.blockSizeHD, BlockCache.blockSizeHD);
                }
                this.blockChanged[slot] = false;
            }
        }

        public bool readBlock(byte[] block, int blocknum) {
            if (this.directMode) {
                this.hashFile.Seek((long)blocknum * BlockCache.blockSizeHD, SeekOrigin.Begin);
                this.hashFile.Read(block, 0, BlockCache.blockSizeHD);
            } else {
                if (this.blockPositions.ContainsKey(blocknum)) {
                    int cachePos = (int)this.blockPositions[blocknum];
                    int copyFrom = cachePos * BlockCache.blockSizeHD;
                    for (int i = 0; i < BlockCache.blockSizeHD; i++) {
                        block[i] = this.cache[copyFrom + i];
                    }
                } else {
                    this.hashFile.Seek((long)blocknum * BlockCache.blockSizeHD, SeekOrigin.Begin);
                    this.hashFile.Read(block, 0, BlockCache.blockSizeHD);
                    this.slots[this.firstFree] = blocknum;
                    this.blockChanged[this.firstFree] = false;
                    this.blockPositions.Add(blocknum, this.firstFree);
                    int copyToPos = this.firstFree * BlockCache.blockSizeHD;
                    for (int i = 0; i < BlockCache.blockSizeHD; i++) {
                        this.cache[copyToPos + i] = block[i];
                    }
                    this.firstFree++;
                    if (this.firstFree == this.cacheCapacity) {
                        this.firstFree = 0; //rotate to memory at first position again
                    }
                    this.freeOne();
                }
            }
            return true;
        }

        /// <summary>
        /// FIFO eviction: when the ring is full the oldest slot is committed if changed, removed
        /// from the lookup and freed.
        /// </summary>
        private void freeOne() {
            //do some eviction policy work if cache is full!
            if (this.firstFree == this.firstOccupied) {
                this.commitSlotToDisk(this.firstOccupied);

                //mark slot as free by modifying the hashtable
                int blockOccupied = this.slots[this.firstOccupied];
                this.blockPositions.Remove(blockOccupied);

                //really work eviction policy ;-)
                this.firstOccupied++;
                if (this.firstOccupied == this.cacheCapacity) {
                    this.firstOccupied = 0;
                }                
            }
        }        
    }
}
