/* Schema of the benchmark database that the scripts written with -b fill. */
CREATE TABLE IF NOT EXISTS Machine(MachineId INTEGER PRIMARY KEY, Name TEXT NOT NULL, Threads INTEGER, Memory INTEGER);
CREATE TABLE IF NOT EXISTS Model(ModelId INTEGER PRIMARY KEY, Name TEXT NOT NULL, FamilyName TEXT, Scale INTEGER, States INTEGER);
CREATE TABLE IF NOT EXISTS Config(ConfigId INTEGER PRIMARY KEY, Name TEXT, StateSpace TEXT, Generator TEXT, GeneratorConfig TEXT, Analysis TEXT,
    AnalysisConfig TEXT, Algorithm TEXT, InnerAlgorithm TEXT, InnerIteration TEXT, Sensitivity TEXT);
CREATE TABLE IF NOT EXISTS Run(RunId INTEGER PRIMARY KEY, ModelId INTEGER REFERENCES Model(ModelId), ConfigId INTEGER REFERENCES Config(ConfigId),
    MachineId INTEGER REFERENCES Machine(MachineId), Timestamp INTEGER, OutputPath TEXT, PeakMemory INTEGER, Error TEXT);
CREATE TABLE IF NOT EXISTS AlgorithmExecution(RunId INTEGER REFERENCES Run(RunId), SequenceNumber INTEGER, Algorithm TEXT, Milliseconds INTEGER, Outcome TEXT);
CREATE TABLE IF NOT EXISTS ExecutionTime(RunId INTEGER REFERENCES Run(RunId), Stage TEXT, Milliseconds INTEGER);
CREATE TABLE IF NOT EXISTS MemoryDump(RunId INTEGER REFERENCES Run(RunId), DumpType TEXT, Bytes INTEGER, BytesDifference INTEGER);
CREATE TABLE IF NOT EXISTS Result(RunId INTEGER REFERENCES Run(RunId), Reward TEXT, Sensitivity TEXT, Accumulated INTEGER, Value REAL);
